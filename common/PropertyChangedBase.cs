namespace Tobii.EyeX.Configuration.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq.Expressions;
    using System.Runtime.CompilerServices;
    using Tobii.EyeX.Common;

    /// <summary>
    /// Base of the view models: raises <see cref="PropertyChanged"/> for a property named by an
    /// expression or by the caller, and follows the dispose pattern.
    /// </summary>
    public abstract class PropertyChangedBase : DisposableBase, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the name of the member that the expression reads, e.g. "Name" for <c>() => Name</c>.
        /// </summary>
        protected static string GetPropertyName<T>(Expression<Func<T>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            var member = body as MemberExpression;
            if (member == null)
            {
                throw new ArgumentException("The expression must name a member.", nameof(property));
            }

            return member.Member.Name;
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the property that the expression reads.
        /// </summary>
        protected void NotifyPropertyChanged<T>(Expression<Func<T>> property)
        {
            NotifyPropertyChanged(GetPropertyName(property));
        }

        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the named property.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Sets the field and raises <see cref="PropertyChanged"/> when the value changed.
        /// </summary>
        /// <returns>True when the value changed.</returns>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            NotifyPropertyChanged(propertyName);
            return true;
        }
    }
}
