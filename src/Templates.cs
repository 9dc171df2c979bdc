/*
 * Defines XML-serializable classes that map short element names to a tree. A tps root holds
 * templates (tp), each with a name and tags (tg), and each tag lists patterns (p) carrying a name,
 * risk level and count. A separate ps root holds a flat pattern list, and both roots also carry a
 * file path and last-modification text. The element strings, not the property names, determine the
 * XML, so changing one stops XML written under the old name from being read.
 */
using System.Xml.Serialization;

namespace TordaTor
{
    class Templates
    {
        #region XmlSchema

        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlRootAttribute("tps")]
        public class Templates_

        {
            /// <summary>
            /// XmlElement on an array writes each item as a repeated tp element directly under the
            /// root, with no wrapper element.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute("tp")]
            public TagTemplate[] Template { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("fp")]
            public string FilePath { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("lmdt")]
            public string LastModificationTime { get; set; }
        }
        
        public class TagTemplate
        {
            [System.Xml.Serialization.XmlElementAttribute("n")]
            public string Name { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("tg")]
            public XmlTag[] Tags { get; set; }
        }

        public class XmlTag
        {
            [System.Xml.Serialization.XmlElementAttribute("n")]
            public string Name { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("p")]
            public Pattern[] Patterns { get; set; }
        }

        [System.SerializableAttribute()]
        [System.Xml.Serialization.XmlRootAttribute("ps")]
        public class PatternCollection
        {
            [System.Xml.Serialization.XmlElementAttribute("p")]
            public Pattern[] Patterns { get; set; }
            
            [System.Xml.Serialization.XmlElementAttribute("lmdt")]
            public string LastModificationTime { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("fp")]
            public string FilePath { get; set; }
        }

        public class Pattern
        {
            [System.Xml.Serialization.XmlElementAttribute("n")]
            public string Name { get; set; }
            /// <summary>
            /// RiskLevel and Count are parsed as integers, so non-numeric text in rl or c makes
            /// deserialization fail.
            /// </summary>
            [System.Xml.Serialization.XmlElementAttribute("rl")]
            public int RiskLevel { get; set; }
            [System.Xml.Serialization.XmlElementAttribute("c")]
            public int Count { get; set; }
        }
        #endregion XmlSchema
    }
}
