/*
 * Plain data record for one market: country, contact email, website, product names and languages.
 */
using System.Collections.Generic;

namespace Insulation.Model
{
    public class MarketAreaModel
    {
        public string Country { get; set; }
        public string Email { get; set; }
        public string Website { get; set; }
        public List<string> Products { get; set; }
        public List<string> Languages { get; set; }
    }
}
