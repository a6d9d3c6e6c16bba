// Stand-in for the logic engine's SDK: the value objects of a node's inputs, parameters and
// outputs, and TypeService, the engine's side of ITypeService, which creates them.
namespace LogicModule.ObjectModel.TypeSystem
{
    public interface ITypeService
    {
        DoubleValueObject CreateDouble(string type, string name, double? defaultValue);
        BoolValueObject CreateBool(string type, string name, bool? defaultValue);
    }

    public class TypeService : ITypeService
    {
        public DoubleValueObject CreateDouble(string type, string name, double? defaultValue)
        {
            return new DoubleValueObject(defaultValue);
        }

        public BoolValueObject CreateBool(string type, string name, bool? defaultValue)
        {
            return new BoolValueObject(defaultValue);
        }
    }

    public abstract class ValueObject
    {
        public bool HasValue { get; protected set; }

        // True once Value is set; the engine clears it after Execute().
        public bool WasSet { get; set; }
    }

    public abstract class ValueObject<T> : ValueObject where T : struct
    {
        private T _value;

        // A default gives the object a value without marking it as set.
        protected ValueObject(T? defaultValue)
        {
            _value = defaultValue.GetValueOrDefault();
            HasValue = defaultValue.HasValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                _value = value;
                HasValue = true;
                WasSet = true;
            }
        }
    }

    public class DoubleValueObject : ValueObject<double>
    {
        public DoubleValueObject(double? defaultValue) : base(defaultValue)
        {
        }
    }

    public class BoolValueObject : ValueObject<bool>
    {
        public BoolValueObject(bool? defaultValue) : base(defaultValue)
        {
        }
    }
}
