/*
 * Plain data record for one product entry per language, with its name, three codes and thickness,
 * all stored as text.
 */
namespace Insulation.Model
{
    public class ProductModel
    {
        public string Language { get; set; }
        public string ProductName { get; set; }
        public string ProductCode { get; set; }
        public string ItemCode { get; set; }
        public string VariantCode { get; set; }
        public string Thickness { get; set; }
    }
}
