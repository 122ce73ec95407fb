/*
 * Data holder for a navigation entry: label, image, color, target type, navigation kind and an
 * action delegate.
 */
using System;

namespace ElneVik.Models
{
    public class NavMenuItem
    {
        public string Text { get; set; }
        public string ImgSource { get; set; }
        public string BackColor { get; set; }
        public Type TargetType { get; set; }
        public NavType Type { get; set; }
        public Action Action { get; set; }
    }
}
