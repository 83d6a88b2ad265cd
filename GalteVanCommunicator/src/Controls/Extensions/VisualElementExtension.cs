/*
 * Extension methods that walk a visual element's parent chain to estimate its on-screen position
 * and the size of its outermost laid-out ancestor. The position adds up every visual ancestor's
 * offset and translation. Width and height instead keep the last positive ancestor size found
 * going upward, so the topmost sized ancestor wins.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace GalteVan.Communicator.Controls.Extensions
{
    static class VisualElementExtension
    {
        public static Point AbsolutePosition(this VisualElement sourceVisualElement)
        {
            var x = sourceVisualElement.X;
            var y = sourceVisualElement.Y;

            for (Element parent = sourceVisualElement.Parent; parent is not null; parent = parent.Parent)
            {
                if (parent is VisualElement visualParent)
                {
                    // Non-visual ancestors are skipped; e.g. an element at X=10 inside a parent at
                    // X=20 translated by 5 yields x=35.
                    x += visualParent.X + visualParent.TranslationX;
                    y += visualParent.Y + visualParent.TranslationY;
                }
            }

            return new Point(x, y);
        }

        public static double WindowWidth(this VisualElement sourceVisualElement)
        {
            var width = sourceVisualElement.Width;

            for (Element parent = sourceVisualElement.Parent; parent is not null; parent = parent.Parent)
            {
                // Each higher ancestor with a positive width overwrites the previous value, so
                // widths 100, 0, 400 up the chain give 400; with none positive the element's own
                // width is returned.
                if (parent is VisualElement visualParent && visualParent.Width > 0)
                {
                    width = visualParent.Width;
                }
            }

            return width;
        }

        /// <summary>
        /// Same upward scan as WindowWidth, applied to heights.
        /// </summary>
        public static double WindowHeight(this VisualElement sourceVisualElement)
        {
            var height = sourceVisualElement.Height;

            for (Element parent = sourceVisualElement.Parent; parent is not null; parent = parent.Parent)
            {
                if (parent is VisualElement visualParent && visualParent.Height > 0)
                {
                    height = visualParent.Height;
                }
            }

            return height;
        }
    }
}
