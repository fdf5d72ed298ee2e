/*
 * Parses a count-prefixed list of content sources, each stored as a status byte and a type checked
 * against ContentSourceType.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace dalviNo.Models.RallaRen.WindowTypes
{
    [DebuggerDisplay("{SourceStatus, nq}, {ContentType, nq}")]
    public class ContentSource
    {
        public byte SourceStatus { get; }
        public ContentSourceType ContentType { get; } = ContentSourceType.Undefined;
        public ContentSource(byte sourceStatus, ContentSourceType contentType)
        {
            SourceStatus = sourceStatus;
            ContentType = contentType;
        }
    }

    public class ContentSources : IDataParser
    {
        public List<ContentSource> Sources { get; } = new List<ContentSource>();

        /// <summary>
        /// Each record starts with a length byte counting the bytes after it, and status and type
        /// are the first two of those. pos advances by 1 + that length, so with count 2 and lengths
        /// 3 and 2 the records start at offsets 1 and 5. A count of zero succeeds with no sources,
        /// and Sources is appended to, not cleared.
        /// </summary>
        public bool Parse(byte[] data)
        {
            if (data.Length < 1)
            {
                return false;
            }

            int pos = 0;

            byte numberOfSources = data[pos++];

            for (int idx = 0; idx < numberOfSources; idx++)
            {
                // The length, status and type bytes (pos to pos+2) must all lie inside the array.
                if (pos + 2 >= data.Length)
                {
                    return false;
                }

                byte contentLength = data[pos];
                byte sourceStatus = data[pos + 1];
                ContentSourceType contentType = ContentSourceType.Undefined;
                // The type byte is validated against ContentSourceType and cast to it.
                // Values that ContentSourceType does not define stay Undefined.
                if (Enum.IsDefined(typeof(ContentSourceType), (ContentSourceType)data[pos + 2]))
                {
                    contentType = (ContentSourceType)data[pos + 2];
                }
                Sources.Add(new ContentSource(sourceStatus, contentType));
                pos += 1 + contentLength;
            }
            return true;
        }
    }
}
