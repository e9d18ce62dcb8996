/*
 * Drawing helpers and shared style values for the Windows Forms interface: text measurement, a
 * zero-origin rectangle and a rounded-rectangle path. The colours and sizes are public static
 * fields, so changing one affects every later reader.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FileServer
{
    public static class StaticInfo
    {
        #region 公式方法
        /// <summary>
        /// 测量字符串
        /// </summary>
        /// <param name="graphics"></param>
        /// <param name="vsText"></param>
        /// <param name="font"></param>
        /// <returns></returns>
        public static Size getSize(Graphics graphics, string vsText, Font font)
        {
            // A proposed size of 0 by 0 sets no wrapping limit, and NoPadding drops the side
            // padding TextRenderer adds by default, so the width fits the text closely.
            return TextRenderer.MeasureText(graphics, vsText, font, new Size(0, 0), TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// 获取Rectangle 
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static Rectangle getRectangle(int width = 1, int height = 1)
        {
            // Always placed at the origin; with no arguments it is 1 by 1.
            return new Rectangle()
            {
                X = 0,
                Y = 0,
                Width = width,
                Height = height
            };
        }
        /// <summary>
        /// 获取圆角区域
        /// </summary>
        /// <param name="rectangle"></param>
        /// <param name="r"></param>
        /// <returns></returns>
        public static GraphicsPath GetRoundRectangle(Rectangle rectangle, int r)
        {
            // Traces clockwise from the top edge: four straight sides joined by 90-degree arcs
            // whose bounding squares have side 2r. For rectangle (0,0,100,40) and r 5, the top
            // line runs from (5,0) to (95,0) and the first arc sits in (90,0,10,10) starting at
            // 270 degrees. When 2r exceeds the width or height the arcs overlap. The caller owns
            // the returned path and disposes it.
            int d = 2 * r;

            GraphicsPath gp = new GraphicsPath();

            gp.AddLine(new Point(rectangle.X + r, rectangle.Y), new Point(rectangle.Right - r, rectangle.Y));
            gp.AddArc(new Rectangle(rectangle.Right - d, rectangle.Y, d, d), 270F, 90F);

            gp.AddLine(new Point(rectangle.Right, rectangle.Y + r), new Point(rectangle.Right, rectangle.Bottom - r));
            gp.AddArc(new Rectangle(rectangle.Right - d, rectangle.Bottom - d, d, d), 0F, 90F);

            gp.AddLine(new Point(rectangle.Right - r, rectangle.Bottom), new Point(rectangle.X + r, rectangle.Bottom));
            gp.AddArc(new Rectangle(rectangle.X, rectangle.Bottom - d, d, d), 90F, 90F);

            gp.AddLine(new Point(rectangle.X, rectangle.Bottom - r), new Point(rectangle.X, rectangle.Y + r));
            gp.AddArc(new Rectangle(rectangle.X, rectangle.Y, d, d), 180F, 90F);
            return gp;
        }
        #endregion

        #region 样式统一设置
        //消息框
        public static Color vcMsg标题文字颜色 = ColorTranslator.FromHtml("#ffffff");
        /// <summary>
        /// Colours are parsed from hex strings once, when the class is first used, and can be
        /// reassigned at run time.
        /// </summary>
        public static Color vcMsg标题背景颜色 = ColorTranslator.FromHtml("#0084bb");
        public static Color vcMsg文本文字颜色 = ColorTranslator.FromHtml("#555555");

        //按钮
        public static Color vc按钮边框_禁用 = ColorTranslator.FromHtml("#CCCCCC");
        public static Color vc按钮字体_禁用 = ColorTranslator.FromHtml("#999999");
        public static Color vc按钮背景_禁用 = ColorTranslator.FromHtml("#e5e5e5");
        public static Color vc按钮边框_正常 = ColorTranslator.FromHtml("#0a9dd9");
        public static Color vc按钮字体_正常 = ColorTranslator.FromHtml("#0a9dd9");
        public static Color vc按钮背景_正常 = ColorTranslator.FromHtml("#ffffff");
        public static Color vc按钮边框_焦点 = ColorTranslator.FromHtml("#0a9dd9");
        public static Color vc按钮字体_焦点 = ColorTranslator.FromHtml("#333333");
        public static Color vc按钮背景_焦点 = ColorTranslator.FromHtml("#a6e5fe");
        public static Color vc按钮边框_点击 = ColorTranslator.FromHtml("#0a9dd9");
        public static Color vc按钮字体_点击 = ColorTranslator.FromHtml("#333333");
        public static Color vc按钮背景_点击 = ColorTranslator.FromHtml("#78cdf0");
        //颜色名称
        public static Color vc分割线颜色 = Color.FromArgb(210, 210, 210);
        public static Color vc标题背景颜色 = ColorTranslator.FromHtml("#0a9dd9");
        public static Color vc边框主题色 = ColorTranslator.FromHtml("#0a9dd9");
        public static Color vc初始字体颜色 = Color.FromArgb(252, 108, 44);

        public static int vi更多菜单高度 = 26;
        public static int vi更多菜单间隔 = 4;
        public static int vi更多菜单左侧间距 = 20;
        public static Color vc更多菜单边框颜色 = ColorTranslator.FromHtml("#e5e5e5");
        public static Color vc更多菜单背景色 = ColorTranslator.FromHtml("#ffffff");
        public static Color vc更多菜单文本颜色 = ColorTranslator.FromHtml("#333333");

        //顶部菜单宽度
        public static int vi左上角关闭按钮宽度 = 38;
        public static int vi左上角最小化按钮宽度 = 30;
        public static int vi标题高度 = 30;
        #endregion
    }
}
