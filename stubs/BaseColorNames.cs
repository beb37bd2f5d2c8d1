// Stand-in for iTextSharp 5's named colours BaseColor.WHITE and BaseColor.BLACK, which the served
// port (iTextSharp.LGPLv2.Core) lacks: static extension members, so the project's lines stay as
// they are.
namespace iTextSharp.text;

public static class BaseColorNames
{
    extension(BaseColor)
    {
        public static BaseColor WHITE => new(255, 255, 255);
        public static BaseColor BLACK => new(0, 0, 0);
    }
}
