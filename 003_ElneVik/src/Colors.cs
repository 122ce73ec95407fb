/*
 * Holds the app's colour palette as static hex strings in #RRGGBB form. ConfigConverter picks the
 * Cell_ values to mark parameters that differ from their defaults. Both background values are
 * equal, so only the font colour marks changed cells.
 */
namespace ElneVik
{
	public static class Colors
	{
		//ячейки в окне параметров
		public static string Cell_BackGround_Default = "#FFFFFF";
		public static string Cell_BackGround_Changes = "#FFFFFF";

		//head params
		public static string Cell_HeaderColor = "#019A97";
		public static string Cell_HeaderBorderColor = "#019A97";

		//Шрифты
		public static string Cell_Font_Default = "#000000";
		public static string Cell_Font_Changes = "#2E9585";

		//buttons
		public static string ButtonColor = "#008f86";

		public static string BackgroundColor = "#FFFFFF";
		public static string SideBarMenuColor = "#D3D3D3";
		public static string BarColor = "#009086";
		public static string HeaderColor = "#008F85";
		public static string FrameBackColor = "#019A97";
	}
}
