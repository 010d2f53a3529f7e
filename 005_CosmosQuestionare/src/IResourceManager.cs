/*
 * Declares a Guid-keyed resource dictionary with a single-argument Add that takes no separate key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Cosmos.Questionare
{
    public interface IResourceManager
        : IXmlSerializable, IDictionary<Guid, IResource>
    {
        void Add(IResource inResource);
    }
}
