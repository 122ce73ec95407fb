/*
 * Builds the parameter list for one navigation page by joining a short "fast" XML config against
 * the full XML config. A page's entries are the children of the fast-config root child at position
 * navNumber minus one. Each entry is matched to a full-config parameter one level below a group
 * with the same number attribute and a regidx that CompareValue accepts. The two Param builders
 * differ in how a missing or repeated match fails and in which colours they set.
 * GetXmlParamsFromFastConfig returns the matched elements themselves, in fast-config order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using ElneVik.Models;
using Debug = System.Diagnostics.Debug;

namespace ElneVik
{
    public static class ConfigConverter
    {
        public static List<Param> CreateFilledFastParams(NavType navNumber, XDocument fastConfig, XDocument config)
        {
            // A NavType value of 3 gives index 2, the third child of the fast-config root; an
            // index past the end throws from the array indexer.
            var params_index = (int)navNumber - 1;

            var fparams = new List<Param>();
            foreach (var param in fastConfig.Root.Elements().ToArray()[params_index].Elements())
            {
                string number = param.Attribute("number").Value;

                // FirstOrDefault yields null when the entry has no regidx, and that null is passed
                // on to CompareValue as it is.
                var attr_regid = param.Attributes().FirstOrDefault(x => x.Name == "regidx");

                // Flattens every group into its child params; Single throws when no param or more
                // than one param matches, so one duplicate in the full config stops the whole
                // list.
                var element = config.Root.Elements()
                    .SelectMany(gs => gs.Elements(), (gs, p) => new { gs, p })
                    .Where(a => a.p.Attribute("number").Value == number && ElneVik.Common.XmlConfig.CompareValue(a.p.Attributes().FirstOrDefault(x => x.Name == "regidx"), attr_regid))
                    .Select(a => a.p).Single();

                //Проверим какие параметры отличаются от дефолтных
                var changed = ElneVik.Common.XmlConfig.AreDifferent(ElneVik.Common.XmlConfig.GetParamDefaultValue(element), ElneVik.Common.XmlConfig.GetParamValue(element));

                // Number gets a space on each side, so "12" becomes " 12 "; only the background
                // colour is set here.
                fparams.Add(new Param
                {
                    Number = " " + param.Attribute("number").Value + " ",
                    Name = param.Attribute("name").Value,
                    element = element,
                    CellBackColor = (changed) ? Colors.Cell_BackGround_Changes : Colors.Cell_BackGround_Default
                });
            }

            return fparams;
        }

        public static List<Param> CreateFilledFastParams_for(NavType navNumber, XDocument fastConfig, XDocument config)
        {
            var params_index = (int)navNumber - 1;

            var fparams = new List<Param>();
            // A document with no root yields an empty list instead of throwing.
            if (fastConfig.Root == null)
                return fparams;
            foreach (var param in fastConfig.Root.Elements().ToArray()[params_index].Elements())
            {
                // The null-conditional turns a missing number attribute into null instead of
                // throwing here.
                string number = param.Attribute("number")?.Value;

                var attr_regid = param.Attributes().FirstOrDefault(x => x.Name == "regidx");

                XElement element = null;

                foreach (var gs in config.Root.Elements())
                {
                    foreach (var p in gs.Elements())
                    {
                        if (p.Attribute("number")?.Value == number)
                        {
                            if (ElneVik.Common.XmlConfig.CompareValue(p.Attributes().FirstOrDefault(x => x.Name == "regidx"), attr_regid))
                            {
                                element = p;
                                // Break leaves only the inner loop, so the search goes on in later
                                // groups; if several groups hold a match, the element from the
                                // last such group is kept.
                                break;
                            }
                        }
                    }
                }

                // Unlike the LINQ version, only a total miss throws here, while repeated matches
                // are tolerated.
                if (element == null)
                    throw new Exception("Не найден параметр в конфигурации");

                //Проверим какие параметры отличаются от дефолтных
                var changed = ElneVik.Common.XmlConfig.AreDifferent(ElneVik.Common.XmlConfig.GetParamDefaultValue(element), ElneVik.Common.XmlConfig.GetParamValue(element));

                // Also sets font and header colours, so a changed parameter gets Cell_Font_Changes
                // text on top of its background.
                fparams.Add(new Param
                {
                    Number = " " + param.Attribute("number").Value + " ",
                    Name = param.Attribute("name").Value,
                    element = element,
                    CellBackColor = (changed) ? Colors.Cell_BackGround_Changes : Colors.Cell_BackGround_Default,
                    CellFontColor = (changed) ? Colors.Cell_Font_Changes : Colors.Cell_Font_Default,
                    ListHeaderBackColor = Colors.Cell_HeaderColor,
                    ListHeaderBorderColor = Colors.Cell_HeaderBorderColor
                });
            }

            return fparams;
        }

        public static IEnumerable<XElement> GetXmlParamsFromFastConfig(NavType navNumber, XDocument fastConfig, XDocument config)
        {
            var params_index = (int)navNumber - 1;

            var xml_params = new List<XElement>();
            foreach (var param in fastConfig.Root.Elements().ToArray()[params_index].Elements())
            {
                string number = param.Attribute("number").Value;

                var attr_regid = param.Attributes().FirstOrDefault(x => x.Name == "regidx");

                XElement element = null;

                foreach (var gs in config.Root.Elements())
                {
                    foreach (var p in gs.Elements())
                    {
                        // Without the null-conditional, a config param that has no number
                        // attribute throws NullReferenceException.
                        if (p.Attribute("number").Value == number)
                        {
                            if (ElneVik.Common.XmlConfig.CompareValue(p.Attributes().FirstOrDefault(x => x.Name == "regidx"), attr_regid))
                            {
                                element = p;
                                break;
                            }
                        }
                    }
                }

                if (element == null)
                    throw new Exception("Не найден параметр в конфигурации");

                //Проверим какие параметры отличаются от дефолтных
                var changed = ElneVik.Common.XmlConfig.AreDifferent(ElneVik.Common.XmlConfig.GetParamDefaultValue(element), ElneVik.Common.XmlConfig.GetParamValue(element));

                // Adds the matched node from config itself, not a copy, so changes made through
                // the returned elements land in that document.
                xml_params.Add(element);
            }

            return xml_params;
        }
    }
}
