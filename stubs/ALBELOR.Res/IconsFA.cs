// Stand-in for the ALBELOR framework's icon set (ALBELOR.Res): no icons are shipped, so each icon is
// a blank 16x16 placeholder SVG that carries its name as a title.
using System.Net;

namespace ALBELOR.Res;

public static class IconsFA
{
    public static string GetSVG(string name, string style) =>
        $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"16\" height=\"16\" viewBox=\"0 0 16 16\"><title>{WebUtility.HtmlEncode(name)}</title></svg>";
}
