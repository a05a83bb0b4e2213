using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace RalraDor.Metaverse.CommonLibrary.EditorUtility
{
    /// <summary>
    /// Edits the XML text of a Cyrilor scene; objects are addressed by their path, the '/'-joined object names
    /// from the root object (root name first). A component type, when not null, addresses the object's
    /// &lt;components&gt;&lt;component type="..."&gt; element instead of the object element.
    /// An unknown path reads as no attribute and is not edited.
    /// </summary>
    public class CyrilorSceneXmlFile
    {
        private const string IndentUnit = "  ";

        private readonly XDocument _document;

        /// <summary>
        /// Parses the scene's XML text, keeping its layout.
        /// </summary>
        public CyrilorSceneXmlFile(string xmlText)
        {
            // Whitespace text nodes are kept because AddIndented and DeleteNode read them to place
            // and remove indentation, and GetXmlSourceText writes them back as they are.
            _document = XDocument.Parse(xmlText, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Whether the addressed element has the attribute.
        /// </summary>
        public bool HasAttribute(string path, string componentType, string attributeName)
        {
            return FindElement(path, componentType)?.Attribute(attributeName) != null;
        }

        /// <summary>
        /// The attribute's value (null if the attribute is missing).
        /// </summary>
        public string GetAttributeValueAsString(string path, string componentType, string attributeName)
        {
            return FindElement(path, componentType)?.Attribute(attributeName)?.Value;
        }

        /// <summary>
        /// Adds an attribute the addressed element does not have yet.
        /// </summary>
        public void AddAttribute(string path, string componentType, string attributeName, string value)
        {
            // LINQ to XML throws if the element already has the attribute.
            FindElement(path, componentType)?.Add(new XAttribute(attributeName, value));
        }

        /// <summary>
        /// Sets the value of an attribute the addressed element has.
        /// </summary>
        public void UpdateXmlAttributeValue(string path, string componentType, string attributeName, string value)
        {
            FindElement(path, componentType)?.Attribute(attributeName)?.SetValue(value);
        }

        /// <summary>
        /// Sets the attribute's value, adding the attribute if it is missing.
        /// </summary>
        public void AddOrUpdateAttribute(string path, string componentType, string attributeName, string value)
        {
            // A null value removes the attribute.
            FindElement(path, componentType)?.SetAttributeValue(attributeName, value);
        }

        /// <summary>
        /// The node of the object at the path.
        /// </summary>
        public GameObjectNodeInfo GetGameObjectNodeInfo(string path)
        {
            return new GameObjectNodeInfo(FindElement(path, null));
        }

        /// <summary>
        /// Gives the object the &lt;children&gt; and &lt;components&gt; elements it lacks (a self-closing object
        /// becomes an open/closing one), so that a child object can be added to it.
        /// </summary>
        public void AddChildrenAndComponentsNodeOrConvertToOpenClosingTags(GameObjectNodeInfo nodeInfo)
        {
            XElement objectElement = nodeInfo.ObjectElement;
            if (objectElement == null)
                return;

            // children is added before components, so it comes first when both are missing.
            if (objectElement.Element("children") == null)
                AddIndented(objectElement, new XElement("children"));
            if (objectElement.Element("components") == null)
                AddIndented(objectElement, new XElement("components"));
        }

        /// <summary>
        /// Adds an object element, given as XML text (e.g. &lt;object name="x" /&gt;), to the &lt;children&gt; of the addressed parent.
        /// </summary>
        public void AddGameObjectNode(string xmlFragment, string parentPath, string componentType)
        {
            // The parent must already have <children> (see
            // AddChildrenAndComponentsNodeOrConvertToOpenClosingTags), or nothing is added. A
            // malformed fragment makes XElement.Parse throw.
            XElement children = FindElement(parentPath, componentType)?.Element("children");
            if (children != null)
                AddIndented(children, XElement.Parse(xmlFragment));
        }

        /// <summary>
        /// Removes the addressed element.
        /// </summary>
        public void DeleteNode(string path, string componentType)
        {
            XElement element = FindElement(path, componentType);
            if (element == null)
                return;

            // The whitespace before the element is removed too, so no empty indented line is left.
            if (element.PreviousNode is XText indentation && string.IsNullOrWhiteSpace(indentation.Value))
                indentation.Remove();
            element.Remove();
        }

        /// <summary>
        /// The templates declared in &lt;templates&gt;: id -> src (relative to the scene file).
        /// </summary>
        public Dictionary<string, string> GetTemplatesDeclarations()
        {
            Dictionary<string, string> declarations = new Dictionary<string, string>();
            XElement templates = _document.Root.Element("templates");
            if (templates != null)
            {
                foreach (XElement template in templates.Elements("template"))
                    declarations[(string)template.Attribute("id")] = (string)template.Attribute("src");
            }
            return declarations;
        }

        /// <summary>
        /// Declares a template in &lt;templates&gt;, which is created if the scene has none.
        /// </summary>
        public void AddTemplateDeclaration(string templateId, string src)
        {
            XElement templates = _document.Root.Element("templates");
            if (templates == null)
            {
                templates = new XElement("templates");
                AddIndented(_document.Root, templates);
            }
            AddIndented(templates, new XElement("template", new XAttribute("id", templateId), new XAttribute("src", src)));
        }

        /// <summary>
        /// The scene's XML text with the edits.
        /// </summary>
        public string GetXmlSourceText()
        {
            // ToString leaves out the declaration, so it is prepended here; a null declaration
            // adds nothing. DisableFormatting writes the preserved whitespace as is instead of
            // re-indenting.
            return _document.Declaration + _document.ToString(SaveOptions.DisableFormatting);
        }

        private XElement FindElement(string path, string componentType)
        {
            string[] names = path.Split('/');
            // Only top-level objects are searched, and among siblings with the same name the first
            // one is addressed. A null path throws.
            XElement element = _document.Root.Elements("object").FirstOrDefault(o => (string)o.Attribute("name") == names[0]);
            for (int i = 1; i < names.Length; i++)
                element = element?.Element("children")?.Elements("object").FirstOrDefault(o => (string)o.Attribute("name") == names[i]);

            if (componentType != null)
                element = element?.Element("components")?.Elements("component").FirstOrDefault(c => (string)c.Attribute("type") == componentType);
            return element;
        }

        /// <summary>
        /// Adds the element as the container's last child, on its own line, one level deeper than the container.
        /// </summary>
        private static void AddIndented(XElement container, XElement element)
        {
            string indentation = "";
            // This is the container's own indentation: the text after the last line break before
            // it, or all of that text if it has no break. It is empty when no text node precedes
            // the container.
            if (container.PreviousNode is XText textBefore)
                indentation = textBefore.Value.Substring(textBefore.Value.LastIndexOf('\n') + 1);

            // If the container ends in whitespace, that text stays as its closing tag's
            // indentation and the element goes before it. An empty container gets a closing
            // indentation as well. For example, a <children /> indented by 4 spaces becomes an
            // open tag, then a line of 6 spaces and the element, then a line of 4 spaces and
            // </children>.
            if (container.LastNode is XText closingIndentation && string.IsNullOrWhiteSpace(closingIndentation.Value))
                closingIndentation.AddBeforeSelf(new XText("\n" + indentation + IndentUnit), element);
            else
                container.Add(new XText("\n" + indentation + IndentUnit), element, new XText("\n" + indentation));
        }
    }
}
