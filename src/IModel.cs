/*
 * Describes the table that one template run works on: its entity name, its target namespace and
 * the `Table` read from the database. `ST4bbyModel` is the concrete type that the generator puts
 * into the template session.
 */
using System;

namespace T4MVCGen.Core
{
    [Serializable]
    public abstract class IModel
    {
        private string _EntityName;
        public string EntityName
        {
            get
            {
                return _EntityName;
            }
            private set
            {
                _EntityName = value;
            }
        }
        private string _targetNamespace;
        public string targetNamespace
        {
            get
            {
                return _targetNamespace;
            }
            private set
            {
                _targetNamespace = value;
            }
        }

        private Table _Table;
        public Table table
        {
            get
            {
                return _Table;
            }
            set
            {
                _Table = value;
            }
        }
        public IModel(string EntityName,string targetNamespace,Table table)
        {
            this.EntityName = EntityName;
            this.targetNamespace = targetNamespace;
            this.table = table;
        }
    }

    /// <summary>
    /// The subclass adds no members. It exists so that the abstract base can be instantiated
    /// through the base constructor.
    /// </summary>
    [Serializable]
    public class ST4bbyModel : IModel
    {      
        public ST4bbyModel(string EntityName, string targetNamespace, Table table) : base(EntityName,targetNamespace, table)
        {

        }
    }
}
