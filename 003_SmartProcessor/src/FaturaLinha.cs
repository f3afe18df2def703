using System.Collections.Generic;

namespace SmartProcessor
{
    /// <summary>
    /// The tickets cancelled against one invoice line and the units they hold.
    /// </summary>
    public class FaturaLinha
    {
        public List<string> listTitulos = new List<string>();
        public int nSaldo;
    }
}
