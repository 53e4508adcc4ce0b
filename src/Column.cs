/*
 * Serializable holder of one table column's catalog metadata. It holds the name, the data type,
 * precision, scale and length, and whether the column is a row-guid, identity or computed column.
 * These match the fields that Utility.GetColumnQuery selects.
 */
using System;

namespace T4MVCGen.Core
{
    /// <summary>
    /// The attribute lets runtime serializers, such as BinaryFormatter, write and read instances
    /// with all their private fields.
    /// </summary>
    [Serializable]
    public class Column
    {
        private string _name;
        private string _type;
        /// <summary>
        /// Precision, scale and length are kept as strings, so a catalog NULL can be held as null,
        /// which a plain int field could not do.
        /// </summary>
        private string _precision;
        private string _scale;
        private string _length;
        private bool _isRowGuidCol;
        private bool _isIdentity;
        private bool _isComputed;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public string Precision
        {
            get { return _precision; }
            set { _precision = value; }
        }

        public string Scale
        {
            get { return _scale; }
            set { _scale = value; }
        }

        public string Length
        {
            get { return _length; }
            set { _length = value; }
        }

        public bool IsRowGuidCol
        {
            get { return _isRowGuidCol; }
            set { _isRowGuidCol = value; }
        }

        public bool IsIdentity
        {
            get { return _isIdentity; }
            set { _isIdentity = value; }
        }

        public bool IsComputed
        {
            get { return _isComputed; }
            set { _isComputed = value; }
        }
    }
}
