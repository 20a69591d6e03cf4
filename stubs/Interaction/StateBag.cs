// Stand-in for the device maker's interaction engine client (its state value), which cannot be had.
namespace Tobii.Interaction.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>
    /// A snapshot of one engine state: the value at its path and the values below it. A compound value
    /// (a rectangle, a size, a vector) is read from the children named like its constructor's parameters,
    /// a list from the children 0, 1, 2, ...
    /// </summary>
    public class StateBag
    {
        private readonly string _statePath;
        private readonly IDictionary<string, string> _values;

        internal StateBag(string statePath, IDictionary<string, string> values)
        {
            _statePath = statePath;
            _values = values;
        }

        /// <summary>The value at the snapshot's own path, or default(T) when there is none.</summary>
        public T GetStateValueOrDefault<T>()
        {
            return GetStateValueOrDefault<T>(_statePath);
        }

        /// <summary>The value at the path, or default(T) when there is none or it does not read as T.</summary>
        public T GetStateValueOrDefault<T>(string statePath)
        {
            T value;
            return TryGetStateValue(statePath, out value) ? value : default(T);
        }

        /// <summary>The list at the path; false when there is no such state.</summary>
        public bool TryGetStateValueAsEnumerable<T>(string statePath, out IEnumerable<T> value)
        {
            var items = new List<T>();
            object item;
            while (TryRead(statePath + "." + items.Count, typeof(T), out item))
            {
                items.Add((T)item);
            }

            value = items;
            return items.Count > 0 || _values.ContainsKey(statePath);
        }

        internal bool TryGetStateValue<T>(string statePath, out T value)
        {
            object read;
            var found = TryRead(statePath, typeof(T), out read);
            value = found ? (T)read : default(T);
            return found;
        }

        private bool TryRead(string path, Type type, out object value)
        {
            value = null;
            string text;
            if (_values.TryGetValue(path, out text))
            {
                return TryConvert(text, type, out value);
            }

            // A compound value: the constructor whose parameters are all found as children.
            foreach (var constructor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = constructor.GetParameters();
                if (parameters.Length == 0)
                {
                    continue;
                }

                var arguments = new object[parameters.Length];
                var complete = true;
                for (var i = 0; i < parameters.Length && complete; i++)
                {
                    var child = _values.Keys.FirstOrDefault(k => string.Equals(k, path + "." + parameters[i].Name, StringComparison.OrdinalIgnoreCase));
                    complete = child != null && TryRead(child, parameters[i].ParameterType, out arguments[i]);
                }

                if (complete)
                {
                    value = constructor.Invoke(arguments);
                    return true;
                }
            }

            return false;
        }

        private static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            try
            {
                if (type == typeof(string) || type == typeof(object))
                {
                    value = text;
                }
                else if (type.IsEnum)
                {
                    value = Enum.Parse(type, text, true);
                }
                else if (type == typeof(byte[]))
                {
                    value = Convert.FromBase64String(text);
                }
                else if (typeof(IConvertible).IsAssignableFrom(type))
                {
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (FormatException)
            {
                return false;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (OverflowException)
            {
                return false;
            }
        }
    }
}
