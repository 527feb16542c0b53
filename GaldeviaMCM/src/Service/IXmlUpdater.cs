/*
 * Declares, per root element, an XPath and its namespaces, plus a rewrite that maps an existing
 * string value to a new one.
 */
using System.Collections.Generic;

namespace Galdevia.MCM.Service
{
    interface IXmlUpdater
    {
        string GetXPath(string rootElement);
        IEnumerable<XmlNamespace> GetNamespaces(string rootElement);
        string Update(string existingValue);
    }
}
