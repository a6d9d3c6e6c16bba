// Stand-in for the logic engine's SDK: the node base class, its context and the property
// attributes, with only the members that the node and the example call. NodeContext is the
// engine's side: it hands out the services that it was created with.
using System;
using System.Linq;

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>();
    }

    public class NodeContext : INodeContext
    {
        private readonly object[] _services;

        public NodeContext(params object[] services)
        {
            _services = services;
        }

        public T GetService<T>()
        {
            return _services.OfType<T>().First();
        }
    }

    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        public abstract void Execute();
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsInput { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : Attribute
    {
        public int DisplayOrder { get; set; }
    }
}
