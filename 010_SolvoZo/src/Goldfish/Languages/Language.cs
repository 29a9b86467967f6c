namespace SolvoZo.Goldfish.Languages
{
    public partial class Language
    {
    }
}
