namespace SmartServices
{
    partial class frmMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.TablControl1 = new System.Windows.Forms.TabControl();
            this.tabPage8 = new System.Windows.Forms.TabPage();
            this.tabControl3 = new System.Windows.Forms.TabControl();
            this.tabPage9 = new System.Windows.Forms.TabPage();
            this.edtPagamentosPendentesSMSMensagem = new System.Windows.Forms.TextBox();
            this.groupBox11 = new System.Windows.Forms.GroupBox();
            this.btnDesinstalarSMS = new System.Windows.Forms.Button();
            this.btnPararSMS = new System.Windows.Forms.Button();
            this.btnIniciarSMS = new System.Windows.Forms.Button();
            this.btnInstalarSMS = new System.Windows.Forms.Button();
            this.txtEstadoSMS = new System.Windows.Forms.TextBox();
            this.label24 = new System.Windows.Forms.Label();
            this.edtPagamentosPendentesSMSDia = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.chkPagamentosPendentesSMS = new System.Windows.Forms.CheckBox();
            this.tabPage12 = new System.Windows.Forms.TabPage();
            this.label26 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.cmbPortasGSM = new System.Windows.Forms.ComboBox();
            this.txtNumeroSMS = new System.Windows.Forms.TextBox();
            this.dt3EnvioSMS = new System.Windows.Forms.DateTimePicker();
            this.label23 = new System.Windows.Forms.Label();
            this.dt2EnvioSMS = new System.Windows.Forms.DateTimePicker();
            this.label18 = new System.Windows.Forms.Label();
            this.chkDiasSemanaSMS = new System.Windows.Forms.CheckedListBox();
            this.dt1EnvioSMS = new System.Windows.Forms.DateTimePicker();
            this.label20 = new System.Windows.Forms.Label();
            this.label22 = new System.Windows.Forms.Label();
            this.btnEnviarSMSTeste = new System.Windows.Forms.Button();
            this.groupBox10 = new System.Windows.Forms.GroupBox();
            this.label17 = new System.Windows.Forms.Label();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnDesinstalarSYNC = new System.Windows.Forms.Button();
            this.btnPararSYNC = new System.Windows.Forms.Button();
            this.btnIniciarSYNC = new System.Windows.Forms.Button();
            this.btnInstalarSYNC = new System.Windows.Forms.Button();
            this.txtEstadoSYNC = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btnForcarSync = new System.Windows.Forms.Button();
            this.groupBox24 = new System.Windows.Forms.GroupBox();
            this.label2 = new System.Windows.Forms.Label();
            this.dtSyncPOS = new System.Windows.Forms.DateTimePicker();
            this.label57 = new System.Windows.Forms.Label();
            this.dtSyncBCK = new System.Windows.Forms.DateTimePicker();
            this.label56 = new System.Windows.Forms.Label();
            this.edtSyncEnderecoTicket = new System.Windows.Forms.TextBox();
            this.chkSyncAtivar = new System.Windows.Forms.CheckBox();
            this.btnTestarSync = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.label4 = new System.Windows.Forms.Label();
            this.Atualizações = new System.Windows.Forms.TabPage();
            this.tabControl2 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.txtPercentagem = new System.Windows.Forms.TextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.edtUpdatePathTicket = new System.Windows.Forms.TextBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.btnDesinstalarUPDATE = new System.Windows.Forms.Button();
            this.btnPararUPDATE = new System.Windows.Forms.Button();
            this.btnIniciarUPDATE = new System.Windows.Forms.Button();
            this.btnInstalarUPDATE = new System.Windows.Forms.Button();
            this.txtEstadoUPDATE = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.btnForcarUpdate = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.label7 = new System.Windows.Forms.Label();
            this.dtUpdate = new System.Windows.Forms.DateTimePicker();
            this.label8 = new System.Windows.Forms.Label();
            this.edtUpdateEnderecoTicket = new System.Windows.Forms.TextBox();
            this.chkUpdateAtivar = new System.Windows.Forms.CheckBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label9 = new System.Windows.Forms.Label();
            this.btnCancelar = new System.Windows.Forms.Button();
            this.btnConfigurarServidorSQL = new System.Windows.Forms.Button();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.timer3 = new System.Windows.Forms.Timer(this.components);
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.label10 = new System.Windows.Forms.Label();
            this.tabControl4 = new System.Windows.Forms.TabControl();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.btnDesinstalarRelatorios = new System.Windows.Forms.Button();
            this.btnPararRelatorios = new System.Windows.Forms.Button();
            this.btnIniciarRelatorios = new System.Windows.Forms.Button();
            this.btnInstalarRelatorios = new System.Windows.Forms.Button();
            this.txtEstadoRelatorios = new System.Windows.Forms.TextBox();
            this.label11 = new System.Windows.Forms.Label();
            this.edtDiaVendasConsignadas = new System.Windows.Forms.NumericUpDown();
            this.label12 = new System.Windows.Forms.Label();
            this.chkEnviarVendasConsignadas = new System.Windows.Forms.CheckBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.edtRelatoriosPathTicket = new System.Windows.Forms.TextBox();
            this.cmbPeriodoVendasConsignadas = new System.Windows.Forms.ComboBox();
            this.timer4 = new System.Windows.Forms.Timer(this.components);
            this.TablControl1.SuspendLayout();
            this.tabPage8.SuspendLayout();
            this.tabControl3.SuspendLayout();
            this.tabPage9.SuspendLayout();
            this.groupBox11.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edtPagamentosPendentesSMSDia)).BeginInit();
            this.tabPage12.SuspendLayout();
            this.groupBox10.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox24.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.Atualizações.SuspendLayout();
            this.tabControl2.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.tabControl4.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.groupBox7.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edtDiaVendasConsignadas)).BeginInit();
            this.SuspendLayout();
            // 
            // TablControl1
            // 
            this.TablControl1.Controls.Add(this.tabPage4);
            this.TablControl1.Controls.Add(this.tabPage8);
            this.TablControl1.Controls.Add(this.tabPage2);
            this.TablControl1.Controls.Add(this.Atualizações);
            this.TablControl1.Location = new System.Drawing.Point(6, 6);
            this.TablControl1.Name = "TablControl1";
            this.TablControl1.SelectedIndex = 0;
            this.TablControl1.Size = new System.Drawing.Size(613, 557);
            this.TablControl1.TabIndex = 0;
            // 
            // tabPage8
            // 
            this.tabPage8.Controls.Add(this.tabControl3);
            this.tabPage8.Controls.Add(this.groupBox10);
            this.tabPage8.Location = new System.Drawing.Point(4, 22);
            this.tabPage8.Name = "tabPage8";
            this.tabPage8.Size = new System.Drawing.Size(605, 531);
            this.tabPage8.TabIndex = 3;
            this.tabPage8.Text = "SMS's";
            this.tabPage8.UseVisualStyleBackColor = true;
            // 
            // tabControl3
            // 
            this.tabControl3.Controls.Add(this.tabPage9);
            this.tabControl3.Controls.Add(this.tabPage12);
            this.tabControl3.Location = new System.Drawing.Point(6, 70);
            this.tabControl3.Name = "tabControl3";
            this.tabControl3.SelectedIndex = 0;
            this.tabControl3.Size = new System.Drawing.Size(598, 454);
            this.tabControl3.TabIndex = 18;
            // 
            // tabPage9
            // 
            this.tabPage9.Controls.Add(this.edtPagamentosPendentesSMSMensagem);
            this.tabPage9.Controls.Add(this.groupBox11);
            this.tabPage9.Controls.Add(this.edtPagamentosPendentesSMSDia);
            this.tabPage9.Controls.Add(this.label1);
            this.tabPage9.Controls.Add(this.chkPagamentosPendentesSMS);
            this.tabPage9.Location = new System.Drawing.Point(4, 22);
            this.tabPage9.Name = "tabPage9";
            this.tabPage9.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage9.Size = new System.Drawing.Size(590, 428);
            this.tabPage9.TabIndex = 0;
            this.tabPage9.Text = "Clientes";
            this.tabPage9.UseVisualStyleBackColor = true;
            // 
            // edtPagamentosPendentesSMSMensagem
            // 
            this.edtPagamentosPendentesSMSMensagem.Location = new System.Drawing.Point(24, 33);
            this.edtPagamentosPendentesSMSMensagem.Multiline = true;
            this.edtPagamentosPendentesSMSMensagem.Name = "edtPagamentosPendentesSMSMensagem";
            this.edtPagamentosPendentesSMSMensagem.Size = new System.Drawing.Size(560, 46);
            this.edtPagamentosPendentesSMSMensagem.TabIndex = 20;
            this.edtPagamentosPendentesSMSMensagem.Text = "Estimado Cliente, informamos que tem {0} € por regularizar.\r\nSe já pagou ignore este SMS. Obrigado ";
            // 
            // groupBox11
            // 
            this.groupBox11.Controls.Add(this.btnDesinstalarSMS);
            this.groupBox11.Controls.Add(this.btnPararSMS);
            this.groupBox11.Controls.Add(this.btnIniciarSMS);
            this.groupBox11.Controls.Add(this.btnInstalarSMS);
            this.groupBox11.Controls.Add(this.txtEstadoSMS);
            this.groupBox11.Controls.Add(this.label24);
            this.groupBox11.Location = new System.Drawing.Point(6, 345);
            this.groupBox11.Name = "groupBox11";
            this.groupBox11.Size = new System.Drawing.Size(578, 77);
            this.groupBox11.TabIndex = 19;
            this.groupBox11.TabStop = false;
            this.groupBox11.Text = "Serviço de envio automático de sms";
            // 
            // btnDesinstalarSMS
            // 
            this.btnDesinstalarSMS.Location = new System.Drawing.Point(253, 46);
            this.btnDesinstalarSMS.Name = "btnDesinstalarSMS";
            this.btnDesinstalarSMS.Size = new System.Drawing.Size(75, 23);
            this.btnDesinstalarSMS.TabIndex = 11;
            this.btnDesinstalarSMS.Text = "Desinstalar";
            this.btnDesinstalarSMS.UseVisualStyleBackColor = true;
            this.btnDesinstalarSMS.Click += new System.EventHandler(this.btnDesinstalarSMS_Click);
            // 
            // btnPararSMS
            // 
            this.btnPararSMS.Location = new System.Drawing.Point(172, 46);
            this.btnPararSMS.Name = "btnPararSMS";
            this.btnPararSMS.Size = new System.Drawing.Size(75, 23);
            this.btnPararSMS.TabIndex = 10;
            this.btnPararSMS.Text = "Parar";
            this.btnPararSMS.UseVisualStyleBackColor = true;
            this.btnPararSMS.Click += new System.EventHandler(this.btnPararSMS_Click);
            // 
            // btnIniciarSMS
            // 
            this.btnIniciarSMS.Location = new System.Drawing.Point(91, 46);
            this.btnIniciarSMS.Name = "btnIniciarSMS";
            this.btnIniciarSMS.Size = new System.Drawing.Size(75, 23);
            this.btnIniciarSMS.TabIndex = 9;
            this.btnIniciarSMS.Text = "Iniciar";
            this.btnIniciarSMS.UseVisualStyleBackColor = true;
            this.btnIniciarSMS.Click += new System.EventHandler(this.btnIniciarSMS_Click);
            // 
            // btnInstalarSMS
            // 
            this.btnInstalarSMS.Location = new System.Drawing.Point(10, 46);
            this.btnInstalarSMS.Name = "btnInstalarSMS";
            this.btnInstalarSMS.Size = new System.Drawing.Size(75, 23);
            this.btnInstalarSMS.TabIndex = 8;
            this.btnInstalarSMS.Text = "Instalar";
            this.btnInstalarSMS.UseVisualStyleBackColor = true;
            this.btnInstalarSMS.Click += new System.EventHandler(this.btnInstalarSMS_Click);
            // 
            // txtEstadoSMS
            // 
            this.txtEstadoSMS.Location = new System.Drawing.Point(83, 20);
            this.txtEstadoSMS.Name = "txtEstadoSMS";
            this.txtEstadoSMS.ReadOnly = true;
            this.txtEstadoSMS.Size = new System.Drawing.Size(245, 20);
            this.txtEstadoSMS.TabIndex = 7;
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point(11, 23);
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size(46, 13);
            this.label24.TabIndex = 6;
            this.label24.Text = "Estado :";
            // 
            // edtPagamentosPendentesSMSDia
            // 
            this.edtPagamentosPendentesSMSDia.Location = new System.Drawing.Point(262, 9);
            this.edtPagamentosPendentesSMSDia.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.edtPagamentosPendentesSMSDia.Name = "edtPagamentosPendentesSMSDia";
            this.edtPagamentosPendentesSMSDia.Size = new System.Drawing.Size(62, 20);
            this.edtPagamentosPendentesSMSDia.TabIndex = 19;
            this.edtPagamentosPendentesSMSDia.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(182, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(74, 13);
            this.label1.TabIndex = 18;
            this.label1.Text = "Dia de Envio :";
            // 
            // chkPagamentosPendentesSMS
            // 
            this.chkPagamentosPendentesSMS.AutoSize = true;
            this.chkPagamentosPendentesSMS.Location = new System.Drawing.Point(6, 10);
            this.chkPagamentosPendentesSMS.Name = "chkPagamentosPendentesSMS";
            this.chkPagamentosPendentesSMS.Size = new System.Drawing.Size(170, 17);
            this.chkPagamentosPendentesSMS.TabIndex = 10;
            this.chkPagamentosPendentesSMS.Text = "Enviar pagamentos pendentes";
            this.chkPagamentosPendentesSMS.UseVisualStyleBackColor = true;
            // 
            // tabPage12
            // 
            this.tabPage12.Controls.Add(this.label26);
            this.tabPage12.Controls.Add(this.label25);
            this.tabPage12.Controls.Add(this.cmbPortasGSM);
            this.tabPage12.Controls.Add(this.txtNumeroSMS);
            this.tabPage12.Controls.Add(this.dt3EnvioSMS);
            this.tabPage12.Controls.Add(this.label23);
            this.tabPage12.Controls.Add(this.dt2EnvioSMS);
            this.tabPage12.Controls.Add(this.label18);
            this.tabPage12.Controls.Add(this.chkDiasSemanaSMS);
            this.tabPage12.Controls.Add(this.dt1EnvioSMS);
            this.tabPage12.Controls.Add(this.label20);
            this.tabPage12.Controls.Add(this.label22);
            this.tabPage12.Controls.Add(this.btnEnviarSMSTeste);
            this.tabPage12.Location = new System.Drawing.Point(4, 22);
            this.tabPage12.Name = "tabPage12";
            this.tabPage12.Size = new System.Drawing.Size(590, 428);
            this.tabPage12.TabIndex = 2;
            this.tabPage12.Text = "Configuração de envio programado";
            this.tabPage12.UseVisualStyleBackColor = true;
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(200, 49);
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size(77, 13);
            this.label26.TabIndex = 31;
            this.label26.Text = "Nº Telemóvel :";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point(200, 10);
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size(107, 13);
            this.label25.TabIndex = 30;
            this.label25.Text = "Porta COM do GSM :";
            // 
            // cmbPortasGSM
            // 
            this.cmbPortasGSM.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPortasGSM.FormattingEnabled = true;
            this.cmbPortasGSM.Location = new System.Drawing.Point(203, 25);
            this.cmbPortasGSM.Name = "cmbPortasGSM";
            this.cmbPortasGSM.Size = new System.Drawing.Size(121, 21);
            this.cmbPortasGSM.TabIndex = 29;
            // 
            // txtNumeroSMS
            // 
            this.txtNumeroSMS.Location = new System.Drawing.Point(203, 65);
            this.txtNumeroSMS.Name = "txtNumeroSMS";
            this.txtNumeroSMS.Size = new System.Drawing.Size(121, 20);
            this.txtNumeroSMS.TabIndex = 28;
            // 
            // dt3EnvioSMS
            // 
            this.dt3EnvioSMS.CustomFormat = "HH:mm";
            this.dt3EnvioSMS.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dt3EnvioSMS.Location = new System.Drawing.Point(11, 104);
            this.dt3EnvioSMS.Name = "dt3EnvioSMS";
            this.dt3EnvioSMS.ShowUpDown = true;
            this.dt3EnvioSMS.Size = new System.Drawing.Size(87, 20);
            this.dt3EnvioSMS.TabIndex = 27;
            this.dt3EnvioSMS.Value = new System.DateTime(1900, 1, 1, 0, 0, 0, 0);
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point(8, 88);
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size(79, 13);
            this.label23.TabIndex = 26;
            this.label23.Text = "Hora 3º Envio :";
            // 
            // dt2EnvioSMS
            // 
            this.dt2EnvioSMS.CustomFormat = "HH:mm";
            this.dt2EnvioSMS.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dt2EnvioSMS.Location = new System.Drawing.Point(11, 65);
            this.dt2EnvioSMS.Name = "dt2EnvioSMS";
            this.dt2EnvioSMS.ShowUpDown = true;
            this.dt2EnvioSMS.Size = new System.Drawing.Size(87, 20);
            this.dt2EnvioSMS.TabIndex = 25;
            this.dt2EnvioSMS.Value = new System.DateTime(1900, 1, 1, 0, 0, 0, 0);
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(8, 49);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(79, 13);
            this.label18.TabIndex = 24;
            this.label18.Text = "Hora 2º Envio :";
            // 
            // chkDiasSemanaSMS
            // 
            this.chkDiasSemanaSMS.CheckOnClick = true;
            this.chkDiasSemanaSMS.FormattingEnabled = true;
            this.chkDiasSemanaSMS.Items.AddRange(new object[] {
            "Segunda",
            "Terça",
            "Quarta",
            "Quinta",
            "Sexta",
            "Sábado",
            "Domingo",
            "Feriado"});
            this.chkDiasSemanaSMS.Location = new System.Drawing.Point(104, 26);
            this.chkDiasSemanaSMS.Name = "chkDiasSemanaSMS";
            this.chkDiasSemanaSMS.Size = new System.Drawing.Size(87, 124);
            this.chkDiasSemanaSMS.TabIndex = 22;
            // 
            // dt1EnvioSMS
            // 
            this.dt1EnvioSMS.CustomFormat = "HH:mm";
            this.dt1EnvioSMS.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dt1EnvioSMS.Location = new System.Drawing.Point(11, 26);
            this.dt1EnvioSMS.Name = "dt1EnvioSMS";
            this.dt1EnvioSMS.ShowUpDown = true;
            this.dt1EnvioSMS.Size = new System.Drawing.Size(87, 20);
            this.dt1EnvioSMS.TabIndex = 18;
            this.dt1EnvioSMS.Value = new System.DateTime(1900, 1, 1, 0, 0, 0, 0);
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(101, 10);
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size(78, 13);
            this.label20.TabIndex = 23;
            this.label20.Text = "Dias de envio :";
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point(8, 10);
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size(79, 13);
            this.label22.TabIndex = 17;
            this.label22.Text = "Hora 1º Envio :";
            // 
            // btnEnviarSMSTeste
            // 
            this.btnEnviarSMSTeste.Location = new System.Drawing.Point(203, 91);
            this.btnEnviarSMSTeste.Name = "btnEnviarSMSTeste";
            this.btnEnviarSMSTeste.Size = new System.Drawing.Size(121, 36);
            this.btnEnviarSMSTeste.TabIndex = 21;
            this.btnEnviarSMSTeste.Text = "Enviar sms de teste";
            this.btnEnviarSMSTeste.UseVisualStyleBackColor = true;
            this.btnEnviarSMSTeste.Click += new System.EventHandler(this.btnEnviarSMSTeste_Click);
            // 
            // groupBox10
            // 
            this.groupBox10.Controls.Add(this.label17);
            this.groupBox10.Location = new System.Drawing.Point(6, 6);
            this.groupBox10.Name = "groupBox10";
            this.groupBox10.Size = new System.Drawing.Size(594, 58);
            this.groupBox10.TabIndex = 17;
            this.groupBox10.TabStop = false;
            this.groupBox10.Text = "Nota";
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(12, 19);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(576, 27);
            this.label17.TabIndex = 5;
            this.label17.Text = "Atenção : Este utilitário irá enviar automáticamente sms para os clientes.";
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.tabControl1);
            this.tabPage2.Controls.Add(this.groupBox2);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Size = new System.Drawing.Size(605, 531);
            this.tabPage2.TabIndex = 4;
            this.tabPage2.Text = "Sincronização";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Location = new System.Drawing.Point(6, 70);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(595, 453);
            this.tabControl1.TabIndex = 19;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.groupBox1);
            this.tabPage3.Controls.Add(this.btnForcarSync);
            this.tabPage3.Controls.Add(this.groupBox24);
            this.tabPage3.Controls.Add(this.label56);
            this.tabPage3.Controls.Add(this.edtSyncEnderecoTicket);
            this.tabPage3.Controls.Add(this.chkSyncAtivar);
            this.tabPage3.Controls.Add(this.btnTestarSync);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(587, 427);
            this.tabPage3.TabIndex = 0;
            this.tabPage3.Text = "Configuração";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.btnDesinstalarSYNC);
            this.groupBox1.Controls.Add(this.btnPararSYNC);
            this.groupBox1.Controls.Add(this.btnIniciarSYNC);
            this.groupBox1.Controls.Add(this.btnInstalarSYNC);
            this.groupBox1.Controls.Add(this.txtEstadoSYNC);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Location = new System.Drawing.Point(4, 340);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(578, 77);
            this.groupBox1.TabIndex = 38;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Serviço de sincronização automática";
            // 
            // btnDesinstalarSYNC
            // 
            this.btnDesinstalarSYNC.Location = new System.Drawing.Point(253, 46);
            this.btnDesinstalarSYNC.Name = "btnDesinstalarSYNC";
            this.btnDesinstalarSYNC.Size = new System.Drawing.Size(75, 23);
            this.btnDesinstalarSYNC.TabIndex = 11;
            this.btnDesinstalarSYNC.Text = "Desinstalar";
            this.btnDesinstalarSYNC.UseVisualStyleBackColor = true;
            this.btnDesinstalarSYNC.Click += new System.EventHandler(this.btnDesinstalarSYNC_Click);
            // 
            // btnPararSYNC
            // 
            this.btnPararSYNC.Location = new System.Drawing.Point(172, 46);
            this.btnPararSYNC.Name = "btnPararSYNC";
            this.btnPararSYNC.Size = new System.Drawing.Size(75, 23);
            this.btnPararSYNC.TabIndex = 10;
            this.btnPararSYNC.Text = "Parar";
            this.btnPararSYNC.UseVisualStyleBackColor = true;
            this.btnPararSYNC.Click += new System.EventHandler(this.btnPararSYNC_Click);
            // 
            // btnIniciarSYNC
            // 
            this.btnIniciarSYNC.Location = new System.Drawing.Point(91, 46);
            this.btnIniciarSYNC.Name = "btnIniciarSYNC";
            this.btnIniciarSYNC.Size = new System.Drawing.Size(75, 23);
            this.btnIniciarSYNC.TabIndex = 9;
            this.btnIniciarSYNC.Text = "Iniciar";
            this.btnIniciarSYNC.UseVisualStyleBackColor = true;
            this.btnIniciarSYNC.Click += new System.EventHandler(this.btnIniciarSYNC_Click);
            // 
            // btnInstalarSYNC
            // 
            this.btnInstalarSYNC.Location = new System.Drawing.Point(10, 46);
            this.btnInstalarSYNC.Name = "btnInstalarSYNC";
            this.btnInstalarSYNC.Size = new System.Drawing.Size(75, 23);
            this.btnInstalarSYNC.TabIndex = 8;
            this.btnInstalarSYNC.Text = "Instalar";
            this.btnInstalarSYNC.UseVisualStyleBackColor = true;
            this.btnInstalarSYNC.Click += new System.EventHandler(this.btnInstalarSYNC_Click);
            // 
            // txtEstadoSYNC
            // 
            this.txtEstadoSYNC.Location = new System.Drawing.Point(83, 20);
            this.txtEstadoSYNC.Name = "txtEstadoSYNC";
            this.txtEstadoSYNC.ReadOnly = true;
            this.txtEstadoSYNC.Size = new System.Drawing.Size(245, 20);
            this.txtEstadoSYNC.TabIndex = 7;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(11, 23);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(46, 13);
            this.label3.TabIndex = 6;
            this.label3.Text = "Estado :";
            // 
            // btnForcarSync
            // 
            this.btnForcarSync.Location = new System.Drawing.Point(7, 104);
            this.btnForcarSync.Name = "btnForcarSync";
            this.btnForcarSync.Size = new System.Drawing.Size(159, 23);
            this.btnForcarSync.TabIndex = 37;
            this.btnForcarSync.Text = "Forçar sincronização";
            this.btnForcarSync.UseVisualStyleBackColor = true;
            this.btnForcarSync.Click += new System.EventHandler(this.btnForcarSync_Click);
            // 
            // groupBox24
            // 
            this.groupBox24.Controls.Add(this.label2);
            this.groupBox24.Controls.Add(this.dtSyncPOS);
            this.groupBox24.Controls.Add(this.label57);
            this.groupBox24.Controls.Add(this.dtSyncBCK);
            this.groupBox24.Location = new System.Drawing.Point(367, 9);
            this.groupBox24.Name = "groupBox24";
            this.groupBox24.Size = new System.Drawing.Size(211, 325);
            this.groupBox24.TabIndex = 36;
            this.groupBox24.TabStop = false;
            this.groupBox24.Text = "Configurações";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(6, 68);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(169, 13);
            this.label2.TabIndex = 33;
            this.label2.Text = "Frequência de Sinc. POS > BCK  :";
            // 
            // dtSyncPOS
            // 
            this.dtSyncPOS.CustomFormat = "HH:mm";
            this.dtSyncPOS.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtSyncPOS.Location = new System.Drawing.Point(9, 84);
            this.dtSyncPOS.Name = "dtSyncPOS";
            this.dtSyncPOS.ShowUpDown = true;
            this.dtSyncPOS.Size = new System.Drawing.Size(87, 20);
            this.dtSyncPOS.TabIndex = 34;
            this.dtSyncPOS.Value = new System.DateTime(1900, 1, 1, 1, 0, 0, 0);
            // 
            // label57
            // 
            this.label57.AutoSize = true;
            this.label57.Location = new System.Drawing.Point(6, 21);
            this.label57.Name = "label57";
            this.label57.Size = new System.Drawing.Size(189, 13);
            this.label57.TabIndex = 31;
            this.label57.Text = "Sincronizar alterações BCK > POS às :";
            // 
            // dtSyncBCK
            // 
            this.dtSyncBCK.CustomFormat = "HH:mm";
            this.dtSyncBCK.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtSyncBCK.Location = new System.Drawing.Point(9, 37);
            this.dtSyncBCK.Name = "dtSyncBCK";
            this.dtSyncBCK.ShowUpDown = true;
            this.dtSyncBCK.Size = new System.Drawing.Size(87, 20);
            this.dtSyncBCK.TabIndex = 32;
            this.dtSyncBCK.Value = new System.DateTime(1900, 1, 1, 13, 0, 0, 0);
            // 
            // label56
            // 
            this.label56.AutoSize = true;
            this.label56.Location = new System.Drawing.Point(8, 9);
            this.label56.Name = "label56";
            this.label56.Size = new System.Drawing.Size(194, 13);
            this.label56.TabIndex = 34;
            this.label56.Text = "Endereço do serviço de sincronização :";
            // 
            // edtSyncEnderecoTicket
            // 
            this.edtSyncEnderecoTicket.Location = new System.Drawing.Point(8, 25);
            this.edtSyncEnderecoTicket.Multiline = true;
            this.edtSyncEnderecoTicket.Name = "edtSyncEnderecoTicket";
            this.edtSyncEnderecoTicket.Size = new System.Drawing.Size(353, 46);
            this.edtSyncEnderecoTicket.TabIndex = 35;
            this.edtSyncEnderecoTicket.Text = "http://localhost:65310/ws/wssmartticketsync.asmx";
            // 
            // chkSyncAtivar
            // 
            this.chkSyncAtivar.AutoSize = true;
            this.chkSyncAtivar.Location = new System.Drawing.Point(8, 81);
            this.chkSyncAtivar.Name = "chkSyncAtivar";
            this.chkSyncAtivar.Size = new System.Drawing.Size(176, 17);
            this.chkSyncAtivar.TabIndex = 33;
            this.chkSyncAtivar.Text = "Ativar sincronização automática";
            this.chkSyncAtivar.UseVisualStyleBackColor = true;
            // 
            // btnTestarSync
            // 
            this.btnTestarSync.Location = new System.Drawing.Point(202, 77);
            this.btnTestarSync.Name = "btnTestarSync";
            this.btnTestarSync.Size = new System.Drawing.Size(159, 23);
            this.btnTestarSync.TabIndex = 32;
            this.btnTestarSync.Text = "Testar comunicação";
            this.btnTestarSync.UseVisualStyleBackColor = true;
            this.btnTestarSync.Click += new System.EventHandler(this.btnTestarSync_Click);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Location = new System.Drawing.Point(6, 6);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(594, 58);
            this.groupBox2.TabIndex = 18;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Nota";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 19);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(576, 27);
            this.label4.TabIndex = 5;
            this.label4.Text = "Atenção : Este utilitário irá sincronizar a base de dados local com um serviço central.";
            // 
            // Atualizações
            // 
            this.Atualizações.Controls.Add(this.tabControl2);
            this.Atualizações.Controls.Add(this.groupBox5);
            this.Atualizações.Location = new System.Drawing.Point(4, 22);
            this.Atualizações.Name = "Atualizações";
            this.Atualizações.Size = new System.Drawing.Size(605, 531);
            this.Atualizações.TabIndex = 5;
            this.Atualizações.Text = "Atualização";
            this.Atualizações.UseVisualStyleBackColor = true;
            // 
            // tabControl2
            // 
            this.tabControl2.Controls.Add(this.tabPage1);
            this.tabControl2.Location = new System.Drawing.Point(6, 70);
            this.tabControl2.Name = "tabControl2";
            this.tabControl2.SelectedIndex = 0;
            this.tabControl2.Size = new System.Drawing.Size(595, 453);
            this.tabControl2.TabIndex = 21;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.txtPercentagem);
            this.tabPage1.Controls.Add(this.label6);
            this.tabPage1.Controls.Add(this.edtUpdatePathTicket);
            this.tabPage1.Controls.Add(this.groupBox3);
            this.tabPage1.Controls.Add(this.btnForcarUpdate);
            this.tabPage1.Controls.Add(this.groupBox4);
            this.tabPage1.Controls.Add(this.label8);
            this.tabPage1.Controls.Add(this.edtUpdateEnderecoTicket);
            this.tabPage1.Controls.Add(this.chkUpdateAtivar);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(587, 427);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Configuração";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // txtPercentagem
            // 
            this.txtPercentagem.Location = new System.Drawing.Point(170, 166);
            this.txtPercentagem.Name = "txtPercentagem";
            this.txtPercentagem.ReadOnly = true;
            this.txtPercentagem.Size = new System.Drawing.Size(191, 20);
            this.txtPercentagem.TabIndex = 41;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(8, 74);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(110, 13);
            this.label6.TabIndex = 39;
            this.label6.Text = "Path do SmartTicket :";
            // 
            // edtUpdatePathTicket
            // 
            this.edtUpdatePathTicket.Location = new System.Drawing.Point(8, 90);
            this.edtUpdatePathTicket.Multiline = true;
            this.edtUpdatePathTicket.Name = "edtUpdatePathTicket";
            this.edtUpdatePathTicket.Size = new System.Drawing.Size(353, 46);
            this.edtUpdatePathTicket.TabIndex = 40;
            this.edtUpdatePathTicket.Text = "C:\\inetpub\\wwwroot\\SmartTicket\\";
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.btnDesinstalarUPDATE);
            this.groupBox3.Controls.Add(this.btnPararUPDATE);
            this.groupBox3.Controls.Add(this.btnIniciarUPDATE);
            this.groupBox3.Controls.Add(this.btnInstalarUPDATE);
            this.groupBox3.Controls.Add(this.txtEstadoUPDATE);
            this.groupBox3.Controls.Add(this.label5);
            this.groupBox3.Location = new System.Drawing.Point(4, 340);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(578, 77);
            this.groupBox3.TabIndex = 38;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Serviço de atualização automática";
            // 
            // btnDesinstalarUPDATE
            // 
            this.btnDesinstalarUPDATE.Location = new System.Drawing.Point(253, 46);
            this.btnDesinstalarUPDATE.Name = "btnDesinstalarUPDATE";
            this.btnDesinstalarUPDATE.Size = new System.Drawing.Size(75, 23);
            this.btnDesinstalarUPDATE.TabIndex = 11;
            this.btnDesinstalarUPDATE.Text = "Desinstalar";
            this.btnDesinstalarUPDATE.UseVisualStyleBackColor = true;
            this.btnDesinstalarUPDATE.Click += new System.EventHandler(this.btnDesinstalarUPDATE_Click);
            // 
            // btnPararUPDATE
            // 
            this.btnPararUPDATE.Location = new System.Drawing.Point(172, 46);
            this.btnPararUPDATE.Name = "btnPararUPDATE";
            this.btnPararUPDATE.Size = new System.Drawing.Size(75, 23);
            this.btnPararUPDATE.TabIndex = 10;
            this.btnPararUPDATE.Text = "Parar";
            this.btnPararUPDATE.UseVisualStyleBackColor = true;
            this.btnPararUPDATE.Click += new System.EventHandler(this.btnPararUPDATE_Click);
            // 
            // btnIniciarUPDATE
            // 
            this.btnIniciarUPDATE.Location = new System.Drawing.Point(91, 46);
            this.btnIniciarUPDATE.Name = "btnIniciarUPDATE";
            this.btnIniciarUPDATE.Size = new System.Drawing.Size(75, 23);
            this.btnIniciarUPDATE.TabIndex = 9;
            this.btnIniciarUPDATE.Text = "Iniciar";
            this.btnIniciarUPDATE.UseVisualStyleBackColor = true;
            this.btnIniciarUPDATE.Click += new System.EventHandler(this.btnIniciarUPDATE_Click);
            // 
            // btnInstalarUPDATE
            // 
            this.btnInstalarUPDATE.Location = new System.Drawing.Point(10, 46);
            this.btnInstalarUPDATE.Name = "btnInstalarUPDATE";
            this.btnInstalarUPDATE.Size = new System.Drawing.Size(75, 23);
            this.btnInstalarUPDATE.TabIndex = 8;
            this.btnInstalarUPDATE.Text = "Instalar";
            this.btnInstalarUPDATE.UseVisualStyleBackColor = true;
            this.btnInstalarUPDATE.Click += new System.EventHandler(this.btnInstalarUPDATE_Click);
            // 
            // txtEstadoUPDATE
            // 
            this.txtEstadoUPDATE.Location = new System.Drawing.Point(83, 20);
            this.txtEstadoUPDATE.Name = "txtEstadoUPDATE";
            this.txtEstadoUPDATE.ReadOnly = true;
            this.txtEstadoUPDATE.Size = new System.Drawing.Size(245, 20);
            this.txtEstadoUPDATE.TabIndex = 7;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(11, 23);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(46, 13);
            this.label5.TabIndex = 6;
            this.label5.Text = "Estado :";
            // 
            // btnForcarUpdate
            // 
            this.btnForcarUpdate.Location = new System.Drawing.Point(5, 165);
            this.btnForcarUpdate.Name = "btnForcarUpdate";
            this.btnForcarUpdate.Size = new System.Drawing.Size(159, 23);
            this.btnForcarUpdate.TabIndex = 37;
            this.btnForcarUpdate.Text = "Forçar atualização";
            this.btnForcarUpdate.UseVisualStyleBackColor = true;
            this.btnForcarUpdate.Click += new System.EventHandler(this.btnForcarUpdate_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.label7);
            this.groupBox4.Controls.Add(this.dtUpdate);
            this.groupBox4.Location = new System.Drawing.Point(367, 9);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(211, 325);
            this.groupBox4.TabIndex = 36;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Configurações";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(6, 21);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(67, 13);
            this.label7.TabIndex = 31;
            this.label7.Text = "Atualizar às :";
            // 
            // dtUpdate
            // 
            this.dtUpdate.CustomFormat = "HH:mm";
            this.dtUpdate.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.dtUpdate.Location = new System.Drawing.Point(79, 19);
            this.dtUpdate.Name = "dtUpdate";
            this.dtUpdate.ShowUpDown = true;
            this.dtUpdate.Size = new System.Drawing.Size(87, 20);
            this.dtUpdate.TabIndex = 32;
            this.dtUpdate.Value = new System.DateTime(1900, 1, 1, 20, 0, 0, 0);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(8, 9);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(183, 13);
            this.label8.TabIndex = 34;
            this.label8.Text = "Endereço do serviço de atualização :";
            // 
            // edtUpdateEnderecoTicket
            // 
            this.edtUpdateEnderecoTicket.Location = new System.Drawing.Point(8, 25);
            this.edtUpdateEnderecoTicket.Multiline = true;
            this.edtUpdateEnderecoTicket.Name = "edtUpdateEnderecoTicket";
            this.edtUpdateEnderecoTicket.Size = new System.Drawing.Size(353, 46);
            this.edtUpdateEnderecoTicket.TabIndex = 35;
            this.edtUpdateEnderecoTicket.Text = "http://localhost:65310/SmartTicket.zip\r\n\r\n";
            // 
            // chkUpdateAtivar
            // 
            this.chkUpdateAtivar.AutoSize = true;
            this.chkUpdateAtivar.Location = new System.Drawing.Point(6, 142);
            this.chkUpdateAtivar.Name = "chkUpdateAtivar";
            this.chkUpdateAtivar.Size = new System.Drawing.Size(165, 17);
            this.chkUpdateAtivar.TabIndex = 33;
            this.chkUpdateAtivar.Text = "Ativar atualização automática";
            this.chkUpdateAtivar.UseVisualStyleBackColor = true;
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.label9);
            this.groupBox5.Location = new System.Drawing.Point(6, 6);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(594, 58);
            this.groupBox5.TabIndex = 20;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Nota";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(12, 19);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(576, 27);
            this.label9.TabIndex = 5;
            this.label9.Text = "Atenção : Este utilitário irá atualizar o SmartTicket com um serviço central.";
            // 
            // btnCancelar
            // 
            this.btnCancelar.Location = new System.Drawing.Point(539, 569);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(75, 23);
            this.btnCancelar.TabIndex = 12;
            this.btnCancelar.Text = "&Sair";
            this.btnCancelar.Click += new System.EventHandler(this.btnCancelar_Click);
            // 
            // btnConfigurarServidorSQL
            // 
            this.btnConfigurarServidorSQL.Location = new System.Drawing.Point(5, 569);
            this.btnConfigurarServidorSQL.Name = "btnConfigurarServidorSQL";
            this.btnConfigurarServidorSQL.Size = new System.Drawing.Size(156, 23);
            this.btnConfigurarServidorSQL.TabIndex = 13;
            this.btnConfigurarServidorSQL.Text = "Configurar Servidor SQL";
            this.btnConfigurarServidorSQL.UseVisualStyleBackColor = true;
            this.btnConfigurarServidorSQL.Click += new System.EventHandler(this.btnConfigurarServidorSQL_Click);
            // 
            // timer1
            // 
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Interval = 500;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // timer3
            // 
            this.timer3.Interval = 500;
            this.timer3.Tick += new System.EventHandler(this.timer3_Tick);
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.tabControl4);
            this.tabPage4.Controls.Add(this.groupBox6);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Size = new System.Drawing.Size(605, 531);
            this.tabPage4.TabIndex = 6;
            this.tabPage4.Text = "Relatórios";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.label10);
            this.groupBox6.Location = new System.Drawing.Point(6, 6);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(594, 58);
            this.groupBox6.TabIndex = 18;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Nota";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(12, 19);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(576, 27);
            this.label10.TabIndex = 5;
            this.label10.Text = "Atenção : Este utilitário irá enviar automáticamente relatórios.";
            // 
            // tabControl4
            // 
            this.tabControl4.Controls.Add(this.tabPage5);
            this.tabControl4.Location = new System.Drawing.Point(6, 70);
            this.tabControl4.Name = "tabControl4";
            this.tabControl4.SelectedIndex = 0;
            this.tabControl4.Size = new System.Drawing.Size(598, 454);
            this.tabControl4.TabIndex = 19;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.cmbPeriodoVendasConsignadas);
            this.tabPage5.Controls.Add(this.label14);
            this.tabPage5.Controls.Add(this.edtRelatoriosPathTicket);
            this.tabPage5.Controls.Add(this.label13);
            this.tabPage5.Controls.Add(this.groupBox7);
            this.tabPage5.Controls.Add(this.edtDiaVendasConsignadas);
            this.tabPage5.Controls.Add(this.label12);
            this.tabPage5.Controls.Add(this.chkEnviarVendasConsignadas);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(590, 428);
            this.tabPage5.TabIndex = 0;
            this.tabPage5.Text = "Relatórios";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // groupBox7
            // 
            this.groupBox7.Controls.Add(this.btnDesinstalarRelatorios);
            this.groupBox7.Controls.Add(this.btnPararRelatorios);
            this.groupBox7.Controls.Add(this.btnIniciarRelatorios);
            this.groupBox7.Controls.Add(this.btnInstalarRelatorios);
            this.groupBox7.Controls.Add(this.txtEstadoRelatorios);
            this.groupBox7.Controls.Add(this.label11);
            this.groupBox7.Location = new System.Drawing.Point(6, 345);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.Size = new System.Drawing.Size(578, 77);
            this.groupBox7.TabIndex = 19;
            this.groupBox7.TabStop = false;
            this.groupBox7.Text = "Serviço de envio automático de relatórios";
            // 
            // btnDesinstalarRelatorios
            // 
            this.btnDesinstalarRelatorios.Location = new System.Drawing.Point(253, 46);
            this.btnDesinstalarRelatorios.Name = "btnDesinstalarRelatorios";
            this.btnDesinstalarRelatorios.Size = new System.Drawing.Size(75, 23);
            this.btnDesinstalarRelatorios.TabIndex = 11;
            this.btnDesinstalarRelatorios.Text = "Desinstalar";
            this.btnDesinstalarRelatorios.UseVisualStyleBackColor = true;
            this.btnDesinstalarRelatorios.Click += new System.EventHandler(this.btnDesinstalarRelatorios_Click);
            // 
            // btnPararRelatorios
            // 
            this.btnPararRelatorios.Location = new System.Drawing.Point(172, 46);
            this.btnPararRelatorios.Name = "btnPararRelatorios";
            this.btnPararRelatorios.Size = new System.Drawing.Size(75, 23);
            this.btnPararRelatorios.TabIndex = 10;
            this.btnPararRelatorios.Text = "Parar";
            this.btnPararRelatorios.UseVisualStyleBackColor = true;
            this.btnPararRelatorios.Click += new System.EventHandler(this.btnPararRelatorios_Click);
            // 
            // btnIniciarRelatorios
            // 
            this.btnIniciarRelatorios.Location = new System.Drawing.Point(91, 46);
            this.btnIniciarRelatorios.Name = "btnIniciarRelatorios";
            this.btnIniciarRelatorios.Size = new System.Drawing.Size(75, 23);
            this.btnIniciarRelatorios.TabIndex = 9;
            this.btnIniciarRelatorios.Text = "Iniciar";
            this.btnIniciarRelatorios.UseVisualStyleBackColor = true;
            this.btnIniciarRelatorios.Click += new System.EventHandler(this.btnIniciarRelatorios_Click);
            // 
            // btnInstalarRelatorios
            // 
            this.btnInstalarRelatorios.Location = new System.Drawing.Point(10, 46);
            this.btnInstalarRelatorios.Name = "btnInstalarRelatorios";
            this.btnInstalarRelatorios.Size = new System.Drawing.Size(75, 23);
            this.btnInstalarRelatorios.TabIndex = 8;
            this.btnInstalarRelatorios.Text = "Instalar";
            this.btnInstalarRelatorios.UseVisualStyleBackColor = true;
            this.btnInstalarRelatorios.Click += new System.EventHandler(this.btnInstalarRelatorios_Click);
            // 
            // txtEstadoRelatorios
            // 
            this.txtEstadoRelatorios.Location = new System.Drawing.Point(83, 20);
            this.txtEstadoRelatorios.Name = "txtEstadoRelatorios";
            this.txtEstadoRelatorios.ReadOnly = true;
            this.txtEstadoRelatorios.Size = new System.Drawing.Size(245, 20);
            this.txtEstadoRelatorios.TabIndex = 7;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(11, 23);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(46, 13);
            this.label11.TabIndex = 6;
            this.label11.Text = "Estado :";
            // 
            // edtDiaVendasConsignadas
            // 
            this.edtDiaVendasConsignadas.Location = new System.Drawing.Point(521, 8);
            this.edtDiaVendasConsignadas.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.edtDiaVendasConsignadas.Name = "edtDiaVendasConsignadas";
            this.edtDiaVendasConsignadas.Size = new System.Drawing.Size(62, 20);
            this.edtDiaVendasConsignadas.TabIndex = 19;
            this.edtDiaVendasConsignadas.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(441, 10);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(73, 13);
            this.label12.TabIndex = 18;
            this.label12.Text = "Dia de envio :";
            // 
            // chkEnviarVendasConsignadas
            // 
            this.chkEnviarVendasConsignadas.AutoSize = true;
            this.chkEnviarVendasConsignadas.Location = new System.Drawing.Point(11, 10);
            this.chkEnviarVendasConsignadas.Name = "chkEnviarVendasConsignadas";
            this.chkEnviarVendasConsignadas.Size = new System.Drawing.Size(242, 17);
            this.chkEnviarVendasConsignadas.TabIndex = 10;
            this.chkEnviarVendasConsignadas.Text = "Enviar vendas consignadas aos fornecedores";
            this.chkEnviarVendasConsignadas.UseVisualStyleBackColor = true;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(256, 11);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(51, 13);
            this.label13.TabIndex = 20;
            this.label13.Text = "Período :";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(8, 269);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(110, 13);
            this.label14.TabIndex = 41;
            this.label14.Text = "Path do SmartTicket :";
            // 
            // edtRelatoriosPathTicket
            // 
            this.edtRelatoriosPathTicket.Location = new System.Drawing.Point(8, 285);
            this.edtRelatoriosPathTicket.Multiline = true;
            this.edtRelatoriosPathTicket.Name = "edtRelatoriosPathTicket";
            this.edtRelatoriosPathTicket.Size = new System.Drawing.Size(353, 46);
            this.edtRelatoriosPathTicket.TabIndex = 42;
            this.edtRelatoriosPathTicket.Text = "C:\\inetpub\\wwwroot\\SmartTicket\\";
            // 
            // cmbPeriodoVendasConsignadas
            // 
            this.cmbPeriodoVendasConsignadas.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbPeriodoVendasConsignadas.FormattingEnabled = true;
            this.cmbPeriodoVendasConsignadas.Items.AddRange(new object[] {
            "Mensal"});
            this.cmbPeriodoVendasConsignadas.Location = new System.Drawing.Point(314, 8);
            this.cmbPeriodoVendasConsignadas.Name = "cmbPeriodoVendasConsignadas";
            this.cmbPeriodoVendasConsignadas.Size = new System.Drawing.Size(121, 21);
            this.cmbPeriodoVendasConsignadas.TabIndex = 43;
            // 
            // timer4
            // 
            this.timer4.Interval = 500;
            this.timer4.Tick += new System.EventHandler(this.timer4_Tick);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(621, 596);
            this.Controls.Add(this.btnConfigurarServidorSQL);
            this.Controls.Add(this.btnCancelar);
            this.Controls.Add(this.TablControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Smart SERVICES";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.TablControl1.ResumeLayout(false);
            this.tabPage8.ResumeLayout(false);
            this.tabControl3.ResumeLayout(false);
            this.tabPage9.ResumeLayout(false);
            this.tabPage9.PerformLayout();
            this.groupBox11.ResumeLayout(false);
            this.groupBox11.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edtPagamentosPendentesSMSDia)).EndInit();
            this.tabPage12.ResumeLayout(false);
            this.tabPage12.PerformLayout();
            this.groupBox10.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabControl1.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.tabPage3.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox24.ResumeLayout(false);
            this.groupBox24.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.Atualizações.ResumeLayout(false);
            this.tabControl2.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.tabPage4.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.tabControl4.ResumeLayout(false);
            this.tabPage5.ResumeLayout(false);
            this.tabPage5.PerformLayout();
            this.groupBox7.ResumeLayout(false);
            this.groupBox7.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.edtDiaVendasConsignadas)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.TabControl TablControl1;
        private System.Windows.Forms.Button btnCancelar;
        private System.Windows.Forms.Button btnConfigurarServidorSQL;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.TabPage tabPage8;
        private System.Windows.Forms.GroupBox groupBox10;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.TabControl tabControl3;
        private System.Windows.Forms.TabPage tabPage9;
        private System.Windows.Forms.CheckBox chkPagamentosPendentesSMS;
        private System.Windows.Forms.TabPage tabPage12;
        private System.Windows.Forms.TextBox txtNumeroSMS;
        private System.Windows.Forms.CheckedListBox chkDiasSemanaSMS;
        private System.Windows.Forms.DateTimePicker dt1EnvioSMS;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.Label label22;
        private System.Windows.Forms.GroupBox groupBox11;
        private System.Windows.Forms.Button btnDesinstalarSMS;
        private System.Windows.Forms.Button btnPararSMS;
        private System.Windows.Forms.Button btnIniciarSMS;
        private System.Windows.Forms.Button btnInstalarSMS;
        private System.Windows.Forms.TextBox txtEstadoSMS;
        private System.Windows.Forms.Label label24;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.ComboBox cmbPortasGSM;
        private System.Windows.Forms.Button btnEnviarSMSTeste;
        private System.Windows.Forms.TextBox edtPagamentosPendentesSMSMensagem;
        private System.Windows.Forms.NumericUpDown edtPagamentosPendentesSMSDia;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.DateTimePicker dt3EnvioSMS;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.DateTimePicker dt2EnvioSMS;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.Timer timer2;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPage3;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnDesinstalarSYNC;
        private System.Windows.Forms.Button btnPararSYNC;
        private System.Windows.Forms.Button btnIniciarSYNC;
        private System.Windows.Forms.Button btnInstalarSYNC;
        private System.Windows.Forms.TextBox txtEstadoSYNC;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnForcarSync;
        private System.Windows.Forms.GroupBox groupBox24;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DateTimePicker dtSyncPOS;
        private System.Windows.Forms.Label label57;
        private System.Windows.Forms.DateTimePicker dtSyncBCK;
        private System.Windows.Forms.CheckBox chkSyncAtivar;
        private System.Windows.Forms.Button btnTestarSync;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label56;
        private System.Windows.Forms.TextBox edtSyncEnderecoTicket;
        private System.Windows.Forms.TabPage Atualizações;
        private System.Windows.Forms.TabControl tabControl2;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button btnDesinstalarUPDATE;
        private System.Windows.Forms.Button btnPararUPDATE;
        private System.Windows.Forms.Button btnIniciarUPDATE;
        private System.Windows.Forms.Button btnInstalarUPDATE;
        private System.Windows.Forms.TextBox txtEstadoUPDATE;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button btnForcarUpdate;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.DateTimePicker dtUpdate;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox edtUpdateEnderecoTicket;
        private System.Windows.Forms.CheckBox chkUpdateAtivar;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox edtUpdatePathTicket;
        private System.Windows.Forms.Timer timer3;
        private System.Windows.Forms.TextBox txtPercentagem;
        private System.Windows.Forms.TabPage tabPage4;
        private System.Windows.Forms.TabControl tabControl4;
        private System.Windows.Forms.TabPage tabPage5;
        private System.Windows.Forms.ComboBox cmbPeriodoVendasConsignadas;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.TextBox edtRelatoriosPathTicket;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.GroupBox groupBox7;
        private System.Windows.Forms.Button btnDesinstalarRelatorios;
        private System.Windows.Forms.Button btnPararRelatorios;
        private System.Windows.Forms.Button btnIniciarRelatorios;
        private System.Windows.Forms.Button btnInstalarRelatorios;
        private System.Windows.Forms.TextBox txtEstadoRelatorios;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.NumericUpDown edtDiaVendasConsignadas;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.CheckBox chkEnviarVendasConsignadas;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Timer timer4;
    }
}
