namespace SmartTermModel
{
    /// <summary>
    /// What is read from a citizen card; dates come as "dd MM yyyy".
    /// </summary>
    public class Citizen
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string BirthDate { get; set; }
        public string CardExpirationDate { get; set; }
        public string Genre { get; set; }
        public string TaxNumber { get; set; }
        public string SocialSecurityNumber { get; set; }
        public string CardNumber { get; set; }
        public byte[] Picture { get; set; }
        public CitizenAddress Address { get; set; }
    }
}
