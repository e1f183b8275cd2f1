/*
 * Maps each metadata value type to the publisher that refreshes it, so a caller picks picture or
 * value handling by the type stored with a shape.
 */
using System.Collections.Generic;
using AddinInterfaces.Interfaces;
using PowerPointExtensions.Common;

namespace RenviVex.PublishObject
{
    class PublishObjectFactory
    {
        private Dictionary<ObjectMetaValueType, IPublishGenericObject> _interfaceTable;

        /// <summary>
        /// Both publishers are created once here, and the same instances serve every lookup.
        /// </summary>
        internal PublishObjectFactory()
        {
            _interfaceTable = new Dictionary<ObjectMetaValueType, IPublishGenericObject>()
            {
                {ObjectMetaValueType.Picture, new PublishPictureObject()},
                {ObjectMetaValueType.Value, new PublishValuesObject() }
            };
        }

        /// <summary>
        /// Only Picture and Value are registered, so any other type makes the dictionary indexer
        /// throw KeyNotFoundException.
        /// </summary>
        internal IPublishGenericObject GetPublishObject(ObjectMetaValueType objectMetaValueType)
        {
            return _interfaceTable[objectMetaValueType];
        }
    }
}
