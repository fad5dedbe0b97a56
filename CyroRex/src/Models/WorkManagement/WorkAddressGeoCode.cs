/*
 * Holds an address split into street, city, state and zip code, plus the full formatted string and
 * a comment Guid.
 */
using System;

namespace CyroRex.Models.WorkManagement
{
    public class WorkAddressGeoCode
    {
        public Guid AddressCommentGuid { get; set; }

        public string FormattedAddressString { get; set; }

        public string Street { get; set; }

        public string City { get; set; }

        public string State { get; set; }

        public string ZipCode { get; set; }
       
    }
}
