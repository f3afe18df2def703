/*
 * Declares three enumerations with no explicit values, so each member's number is its position in
 * its list, starting at zero.
 */
namespace SmartTermModel
{
    /// <summary>
    /// Invalido comes first and is therefore 0, so an unset TipoEvento field reads as Invalido.
    /// </summary>
    public enum TipoEvento
    {
        Invalido,
        Funcionario,
        Plano,
        BilheticaAvulso
    }

    /// <summary>
    /// None is 0 and so is the value of any Database field left unset.
    /// </summary>
    public enum Database
    {
        None,
        SmartTime,
        SmartTicket
    }

    /// <summary>
    /// Values rise from 0 in declaration order: AcertarRelogio is 0 and Empty is 40. Inserting or
    /// reordering members renumbers every later member for any code that stores or compares the
    /// numbers.
    /// </summary>
    public enum Comandos
    {
        AcertarRelogio,
        LerRelogio,
        RecolherMarcacoes,
        ImportarMarcacoes,
        ApagarMarcacoes,
        EnviarConfiguracoes,
        EnviarConfiguracoesSireneParte1,
        EnviarConfiguracoesSireneParte2,
        AcessoPermitido,
        AcessoPermitidoLow,
        AcessoNegado,
        AcessoCartaoNaoRegistado,
        ReleLigado,
        ReleDesligado,
        RegistarTerminal,
        RecolherBiometrias,
        EnviarCartoes,
        RecolherMarcacoesOnline,
        RecolherMarcacoesOnlineRondas,
        ValidarHorarioLivre,
        PontoAcessos,
        Rondas,
        ReiniciarTerminal,
        AbrirPorta,
        AtualizarFirmware,
        EnviarServicos,
        EnviarVeiculos,
        EnviarToquesOnline,
        EnviarNovoMAC,
        EstadoAberturaPorta,
        LerConfiguracoes,
        EnviarConfiguracoesRede,
        EnviarAcessos,
        LerCartoes,
        ProcessarDemissoes,
        EnviarCartoesPorNumero,
        FecharPorta,
        RecolherMarcacoesOnlineFixo,
        EnviarCentrosCusto,
        EnviarLocais,
        /// <summary>
        /// Empty sits mid-list, not first, so it is not the default; default(Comandos) is
        /// AcertarRelogio.
        /// </summary>
        Empty,
        EnviarTarefas,
        RegistarBiometria,
        ConfigurarModoValidacao,
        ConfigurarMascara,
        ConfigurarTemperatura,
        RegistarBiometriaManual,
        ProcurarSlaves
    }
}
