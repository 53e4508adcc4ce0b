/*
 * Serializable description of one database table: its name, its columns, its primary-key columns,
 * and its foreign keys grouped under string keys into column lists.
 */
using System;
using System.Collections.Generic;

namespace T4MVCGen.Core
{
    [Serializable]
    public class Table
    {
        private List<Column> _columns;
        private Dictionary<string, List<Column>> _foreignKeys;
        private string _name;
        private List<Column> _primaryKeys;

        /// <summary>
        /// The three collections are created here and have private setters. They therefore start
        /// empty rather than null, and callers add to them in place instead of replacing them.
        /// </summary>
        public Table()
        {
            Columns = new List<Column>();
            PrimaryKeys = new List<Column>();
            ForeignKeys = new Dictionary<string, List<Column>>();
        }

        public List<Column> Columns
        {
            get { return _columns; }
            private set { _columns = value; }
        }

        public Dictionary<string, List<Column>> ForeignKeys
        {
            get { return _foreignKeys; }
            private set { _foreignKeys = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public List<Column> PrimaryKeys
        {
            get { return _primaryKeys; }
            private set { _primaryKeys = value; }
        }
    }
}
