/*
 * Plain holder of two independent string properties, both null until assigned.
 */
namespace SmartProcessor
{
    public class ACustomerDisplay
    {
        public string strLinha1 { get; set; }
        public string strLinha2 { get; set; }
    }
}
