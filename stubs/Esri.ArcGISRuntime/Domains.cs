// Stand-in for ArcGIS Runtime's description of feature data: fields, their domains, feature types
// and subtypes.
using System.Collections.Generic;

namespace Esri.ArcGISRuntime.Data
{
    public enum FieldType
    {
        Int16,
        Int32,
        Guid,
        Float64,
        Float32,
        Date,
        Text,
        OID,
        GlobalID,
        Blob,
        Geometry,
        Raster,
        Xml
    }

    public sealed class Field
    {
        internal Field(string name, string alias, FieldType fieldType, int length, bool isEditable, Domain domain)
        {
            Name = name;
            Alias = alias;
            FieldType = fieldType;
            Length = length;
            IsEditable = isEditable;
            Domain = domain;
        }

        public string Name { get; }

        public string Alias { get; }

        public FieldType FieldType { get; }

        public int Length { get; }

        public bool IsEditable { get; }

        public Domain Domain { get; }
    }

    public abstract class Domain
    {
        internal Domain()
        {
        }
    }

    public sealed class CodedValueDomain : Domain
    {
        internal CodedValueDomain(IReadOnlyList<CodedValue> codedValues)
        {
            CodedValues = codedValues;
        }

        public IReadOnlyList<CodedValue> CodedValues { get; }
    }

    public sealed class CodedValue
    {
        internal CodedValue(object code, string name)
        {
            Code = code;
            Name = name;
        }

        public object Code { get; }

        public string Name { get; }
    }

    public sealed class FeatureType
    {
        internal FeatureType(object id, string name)
        {
            Id = id;
            Name = name;
        }

        public object Id { get; }

        public string Name { get; }
    }

    public sealed class FeatureSubtype
    {
        internal FeatureSubtype(object code, string name, IReadOnlyDictionary<string, Domain> domains)
        {
            Code = code;
            Name = name;
            Domains = domains;
        }

        public object Code { get; }

        public string Name { get; }

        /// <summary>The domains this subtype gives its fields, by field name.</summary>
        public IReadOnlyDictionary<string, Domain> Domains { get; }
    }
}
