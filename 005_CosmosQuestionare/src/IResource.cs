/*
 * Declares an XML-serializable resource with read-only Id and Location, a settable serializable
 * Data payload, and content that GetContent returns as object.
 */
using System;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public interface IResource
        : IXmlSerializable
    {
        Guid Id { get; }
        string Name { get; set; }
        string ResourceTypeFriendlyName { get; }
        string Location { get; }
        IXmlSerializable Data { get; set; }
        object GetContent();
    }
}
