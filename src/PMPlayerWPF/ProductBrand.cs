/*
 * Holds the product name and caption as constants, which C# inlines into code that references
 * them.
 */
namespace PMPlayerWPF
{
    public static class ProductBrand
    {
        public const string Name = "SynCast Remote";
        public const string Caption = "SynCast Remote - View & Control";
    }
}
