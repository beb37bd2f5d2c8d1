/*
 * An invoice row with a name and a price shown to two decimals.
 */
namespace VelroNo.Windows
{
    public class InvoiceLine
    {
        public string Name { get; set; } = "";
        public double Price { get; set; }
        public string PriceText => Price.ToString("0.##");
    }
}
