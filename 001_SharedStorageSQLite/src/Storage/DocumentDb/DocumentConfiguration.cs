using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Shared.Storage.DocumentDb
{
    public static class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }
    }

    /// <summary>
    /// How documents of one type are stored: their type name, id, timestamp, and the members kept
    /// out of the JSON.
    /// </summary>
    public class DocumentConfiguration<T> : DefaultContractResolver
    {
        private readonly HashSet<string> _notSerialized = new HashSet<string>();

        internal string DocumentType { get; private set; } = typeof(T).Name;
        internal Func<T, string> GetId { get; private set; }
        internal bool UseSequence { get; private set; } = true;
        internal Func<T, string> GetTimestamp { get; private set; }
        internal Func<string, string> NextTimestamp { get; private set; }
        internal Func<T, DocumentMetadata, T> UpdateMetadata { get; private set; } = (document, metadata) => document;

        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            DocumentType = documentType;
            return this;
        }

        public DocumentConfiguration<T> SetId<TId>(Func<T, TId> selector, bool generateId)
        {
            GetId = document => Convert.ToString(selector(document), System.Globalization.CultureInfo.InvariantCulture);
            return this;
        }

        /// <summary>
        /// Documents otherwise get the next number of their type on each write.
        /// </summary>
        public DocumentConfiguration<T> DisableSequence()
        {
            UseSequence = false;
            return this;
        }

        /// <summary>
        /// The timestamp read from a document is the one it is expected to have in the store; each
        /// write stores next(timestamp), which a new document gets from null.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> selector, Func<string, string> next)
        {
            GetTimestamp = selector;
            NextTimestamp = next;
            return this;
        }

        public DocumentConfiguration<T> DoNotSerialize<TValue>(Expression<Func<T, TValue>> selector)
        {
            _notSerialized.Add(((MemberExpression)selector.Body).Member.Name);
            return this;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> update)
        {
            UpdateMetadata = update;
            return this;
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            property.Ignored |= member.DeclaringType.IsAssignableFrom(typeof(T)) && _notSerialized.Contains(member.Name);
            return property;
        }
    }
}
