// Stand-in for the host application's SDK: the data model. One tree of nodes and values,
// addressed by backslash paths, serves both the consistent and the working view.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace torneTec.HostCoreServer.PluginIOFunctionLibrary
{
    public interface IConsistentValue
    {
        object Value { get; }

        ValueRange Range { get; set; }

        object Root { get; }

        string Unit { set; }

        bool ReadOnly { set; }

        event EventHandler<DataModelActions.ActionEventArgs> ActionEvent;
    }

    public interface IConsistentValueInternal
    {
        void SetValue(object value);
    }

    public interface IConsistentNode
    {
        IConsistentValue GetValue(string path);
    }

    public interface IWorkingValue
    {
        object Value { get; set; }

        ValueRange Range { set; }

        object Root { get; }
    }

    public interface IWorkingNode
    {
        IWorkingValue GetValue(string path);

        bool TryGetValue(string path, out IWorkingValue value);
    }

    public abstract class ValueRange
    {
        public abstract bool Contains(object value);
    }

    public class MinMaxRange<T> : ValueRange
    {
        private readonly bool minIncluded;
        private readonly bool maxIncluded;

        public MinMaxRange(T minValue, T maxValue, bool minIncluded, bool maxIncluded)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            this.minIncluded = minIncluded;
            this.maxIncluded = maxIncluded;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public override bool Contains(object value)
        {
            T typed = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            int belowMin = Comparer<T>.Default.Compare(typed, MinValue);
            int aboveMax = Comparer<T>.Default.Compare(typed, MaxValue);
            return (minIncluded ? belowMin >= 0 : belowMin > 0) && (maxIncluded ? aboveMax <= 0 : aboveMax < 0);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} .. {1}", MinValue, MaxValue);
        }
    }

    public class ItemRange<T> : ValueRange
    {
        public ItemRange(params T[] items)
        {
            Items = items;
        }

        public T[] Items { get; }

        public override bool Contains(object value)
        {
            return Array.Exists(Items, item => Equals(item.ToString(), value.ToString()));
        }

        public override string ToString()
        {
            return "{" + string.Join(", ", Items) + "}";
        }
    }

    public static class EnumOperator
    {
        public static ItemRange<string> GetStringItemRange<TEnum>() where TEnum : struct, Enum
        {
            return new ItemRange<string>(Enum.GetNames(typeof(TEnum)));
        }

        public static TEnum CreateEnumValue<TEnum>(string name) where TEnum : struct, Enum
        {
            return (TEnum)Enum.Parse(typeof(TEnum), name);
        }
    }

    public static class DataModelStrings
    {
        public const string PluginSection = "PluginSection";
        public const string InitializationMode = "InitializationMode";
        public const string TerminationOutputMode = "TerminationOutputMode";
        public const string UserRangeChecking = "UserRangeChecking";
    }

    public enum BinarySwitch
    {
        Off,
        On
    }

    public enum InitializationMode
    {
        ApplyAll,
        ApplyForFunctionPortsAfterStartFunctionLine
    }

    public static class DataModelActions
    {
        public enum ActionTarget
        {
            NotifySkippedProxyItemEventArgs
        }

        [AttributeUsage(AttributeTargets.Method)]
        public class ActionAttribute : Attribute
        {
            public ActionAttribute(ActionTarget target)
            {
                Target = target;
            }

            public ActionTarget Target { get; }
        }

        public class ActionEventArgs : EventArgs
        {
        }

        public class Level2CheckPassedActionEventArgs : ActionEventArgs
        {
        }
    }

    public static class DataModelHelper
    {
        // A block is the root node of its own tree.
        public static IPluginFunctionBlock GetFunctionBlock(IWorkingNode root)
        {
            return root as IPluginFunctionBlock;
        }

        // The working and the consistent view are one tree here: there is nothing to publish.
        public static void UpdateWorkingStructure(IWorkingValue value)
        {
        }

        public static void SetValueEnabled(IConsistentNode root, string path, bool enabled)
        {
            ((DataModelNode)root.GetValue(path)).Enabled = enabled;
        }
    }

    public class DataModelNode : IConsistentNode, IWorkingNode, IConsistentValue, IConsistentValueInternal, IWorkingValue
    {
        private readonly Dictionary<string, DataModelNode> children = new Dictionary<string, DataModelNode>();

        public DataModelNode(string name)
        {
            Name = name;
        }

        public event EventHandler<DataModelActions.ActionEventArgs> ActionEvent;

        public string Name { get; }

        public DataModelNode ParentNode { get; private set; }

        public IEnumerable<DataModelNode> Children => children.Values;

        public object Value { get; set; }

        public ValueRange Range { get; set; }

        public string Unit { get; set; }

        public bool ReadOnly { get; set; }

        public bool Enabled { get; set; } = true;

        public object Root => ParentNode == null ? this : ParentNode.Root;

        // The node at the path below this one, or null.
        public DataModelNode GetValue(string path)
        {
            DataModelNode node = this;
            foreach (string name in path.Split('\\'))
            {
                if (!node.children.TryGetValue(name, out node))
                {
                    return null;
                }
            }

            return node;
        }

        // The node at the path below this one, created with the nodes above it where missing.
        public DataModelNode Node(string path)
        {
            DataModelNode node = this;
            foreach (string name in path.Split('\\'))
            {
                if (!node.children.TryGetValue(name, out DataModelNode child))
                {
                    node.Add(child = new DataModelNode(name));
                }

                node = child;
            }

            return node;
        }

        public void Add(DataModelNode child)
        {
            child.ParentNode = this;
            children[child.Name] = child;
        }

        public void Remove(string name)
        {
            children.Remove(name);
        }

        // The host's edit of a value: a value inside its Range is set and passes level 2, which
        // raises ActionEvent; any other is rejected. Returns null, or why it was rejected.
        public string Edit(object newValue)
        {
            if (Range != null && !Range.Contains(newValue))
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} is outside {1}", newValue, Range);
            }

            Value = newValue;
            ActionEvent?.Invoke(this, new DataModelActions.Level2CheckPassedActionEventArgs());
            return null;
        }

        public void SetValue(object value)
        {
            Value = value;
        }

        public bool TryGetValue(string path, out IWorkingValue value)
        {
            value = GetValue(path);
            return value != null;
        }

        IConsistentValue IConsistentNode.GetValue(string path)
        {
            return GetValue(path);
        }

        IWorkingValue IWorkingNode.GetValue(string path)
        {
            return GetValue(path);
        }
    }
}
