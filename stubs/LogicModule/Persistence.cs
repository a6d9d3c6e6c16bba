// Stand-in for the logic engine's SDK: the persistence service and the exception that it throws
// when it can't be reached. MemoryPersistenceService is the engine's side: it keeps the strings in
// memory, keyed by the node's type and the key, so a new node on the same context reads them back.
using System;
using System.Collections.Generic;
using LogicModule.ObjectModel;

namespace LogicModule.Nodes.Helpers
{
    public interface IPersistenceService
    {
        string GetValue(LogicNodeBase node, string key);
        void SetValue(LogicNodeBase node, string key, string value);
        void DeleteValue(LogicNodeBase node, string key);
    }

    public class CommunicationException : Exception
    {
    }

    public class MemoryPersistenceService : IPersistenceService
    {
        private readonly Dictionary<(Type, string), string> _values = new Dictionary<(Type, string), string>();

        public string GetValue(LogicNodeBase node, string key)
        {
            return _values.TryGetValue((node.GetType(), key), out string value) ? value : null;
        }

        public void SetValue(LogicNodeBase node, string key, string value)
        {
            _values[(node.GetType(), key)] = value;
        }

        public void DeleteValue(LogicNodeBase node, string key)
        {
            _values.Remove((node.GetType(), key));
        }
    }
}
