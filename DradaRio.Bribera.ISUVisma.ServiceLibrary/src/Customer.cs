/*
 * Holds a customer record as a WCF data contract, with a main set of name, address and phone
 * fields and a parallel set prefixed Alt. Every member is a string. The constructor sets each
 * member to an empty string except PriceListId, which stays null on a new instance. ToString lists
 * the other members one per line under a heading.
 */
using System;
using System.Runtime.Serialization;

namespace DradaRio.Bribera.ISUVisma.ServiceLibrary
{
    [DataContract]
    public class Customer
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ShortName { get; set; }

        [DataMember]
        public string OrganisationNumber { get; set; }

        [DataMember]
        public string AdressLine1 { get; set; }

        [DataMember]
        public string AdressLine2 { get; set; }

        [DataMember]
        public string StreetAddress { get; set; }

        [DataMember]
        public string PostalCode { get; set; }

        [DataMember]
        public string City { get; set; }

        [DataMember]
        public string CountryCode { get; set; }

        [DataMember]
        public string Country { get; set; }

        [DataMember]
        public string Reference { get; set; }

        [DataMember]
        public string Phone1 { get; set; }

        [DataMember]
        public string Phone2 { get; set; }

        [DataMember]
        public string Phone3 { get; set; }

        [DataMember]
        public string Fax { get; set; }

        [DataMember]
        public string CellPhone { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string VATnum { get; set; }

        [DataMember]
        public string AltName { get; set; }

        [DataMember]
        public string AltAdressLine1 { get; set; }

        [DataMember]
        public string AltAdressLine2 { get; set; }

        [DataMember]
        public string AltStreetAddress { get; set; }

        [DataMember]
        public string AltPostalCode { get; set; }

        [DataMember]
        public string AltCity { get; set; }

        [DataMember]
        public string AltCountryCode { get; set; }

        [DataMember]
        public string AltCountry { get; set; }

        [DataMember]
        public string AltReference { get; set; }

        [DataMember]
        public string AltPhone1 { get; set; }

        [DataMember]
        public string AltPhone2 { get; set; }

        [DataMember]
        public string AltPhone3 { get; set; }

        [DataMember]
        public string AltFax { get; set; }

        /// <summary>
        /// This is the only member the constructor leaves unset, so code reading it from a customer
        /// built in code must allow for null. It is also the only member that ToString leaves out.
        /// </summary>
        [DataMember]
        public string PriceListId { get; set; }

        /// <summary>
        /// Empty strings rather than nulls let ToString and string comparisons run on a customer
        /// built in code without null checks. DataContractSerializer does not call this
        /// constructor, so a deserialised customer holds only the values carried in the message.
        /// </summary>
        public Customer()
        {
            ID = "";
            Name = "";
            ShortName = "";
            OrganisationNumber = "";
            AdressLine1 = "";
            AdressLine2 = "";
            StreetAddress = "";
            PostalCode = "";
            City = "";
            CountryCode = "";
            Country = "";
            Reference = "";
            Phone1 = "";
            Phone2 = "";
            Phone3 = "";
            Fax = "";
            CellPhone = "";
            Email = "";
            VATnum = "";
            AltName = "";
            AltAdressLine1 = "";
            AltAdressLine2 = "";
            AltStreetAddress = "";
            AltPostalCode = "";
            AltCity = "";
            AltCountryCode = "";
            AltCountry = "";
            AltReference = "";
            AltPhone1 = "";
            AltPhone2 = "";
            AltPhone3 = "";
            AltFax = "";
        }

        /// <summary>
        /// Placeholders 0 to 31 map one to one onto the 32 arguments, ID through AltFax. Adding a
        /// member to the output means adding a placeholder and an argument in the same position; a
        /// placeholder with no matching argument makes String.Format throw FormatException.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Customer:\n{0}\n{1}\n{2}\n{3}\n{4}\n{5}\n{6}\n{7}\n{8}\n{9}\n{10}\n{11}\n{12}\n{13}\n{14}\n{15}\n{16}\n{17}\n{18}\n{19}\n{20}\n{21}\n{22}\n{23}\n{24}\n{25}\n{26}\n{27}\n{28}\n{29}\n{30}\n{31}",
                    ID, Name, ShortName, OrganisationNumber, AdressLine1, AdressLine2, StreetAddress, PostalCode, City, CountryCode, Country, Reference, Phone1, Phone2, Phone3, Fax, CellPhone, Email, VATnum, AltName, AltAdressLine1, AltAdressLine2, AltStreetAddress, AltPostalCode, AltCity, AltCountryCode, AltCountry, AltReference, AltPhone1, AltPhone2, AltPhone3, AltFax);
        }
    }
}
