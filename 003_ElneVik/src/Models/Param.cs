/*
 * Data holder for one parameter: number, name, description, value and extra value texts, state, an
 * untyped Parameter object, cell and header color strings, and an associated XElement.
 */
using System.Xml.Linq;

namespace ElneVik.Models
{
    public  class Param
    {
        public string Number { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Value { get; set; }
        public string ExtraValue { get; set; }
        public string State { get; set; }
        public object Parameter { get; set; }
        public string CellBackColor { get; set; }
        public string CellFontColor { get; set; }
        public string ListHeaderBackColor { get; set; }
        public string ListHeaderBorderColor { get; set; }
        public XElement element { get; set; }
    }
}
