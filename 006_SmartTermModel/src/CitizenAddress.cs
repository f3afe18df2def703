namespace SmartTermModel
{
    /// <summary>
    /// Every field is a string and stays null until explicitly set.
    /// </summary>
    public class CitizenAddress
    {
        public string StreetType { get; set; }
        public string Street { get; set; }
        public string Door { get; set; }
        public string Floor { get; set; }
        public string Side { get; set; }
        public string Locality { get; set; }
        public string ZipCode1 { get; set; }
        public string ZipCode2 { get; set; }
    }
}
