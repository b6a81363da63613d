// Stand-in: System.Xml.XmlXapResolver, which resolves a relative URI against the app's package folder
// (PhoneStub.Package.Folder) and opens the file there.
using System;
using System.IO;

namespace System.Xml
{
    public class XmlXapResolver : XmlResolver
    {
        public override Uri ResolveUri(Uri baseUri, string relativeUri)
        {
            return new Uri(Path.Combine(PhoneStub.Package.Folder, relativeUri.TrimStart('/')));
        }

        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            return File.OpenRead(absoluteUri.LocalPath);
        }
    }
}
