// Stand-in for the ArcGIS Pro host SDK (ArcGIS.Desktop.Framework.Contracts.PropertyChangedBase):
// the property-change base of the add-in's view models; only the members the add-in calls.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace ArcGIS.Desktop.Framework.Contracts
{
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void NotifyPropertyChanged([CallerMemberName] string propName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        protected void NotifyPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            NotifyPropertyChanged(PropertyName(propertyExpression));
        }

        /// <summary>Sets the field and raises PropertyChanged; false when the value is unchanged.</summary>
        protected bool SetProperty<T>(ref T field, T value, Expression<Func<T>> propertyExpression)
        {
            return SetProperty(ref field, value, PropertyName(propertyExpression));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propName = "")
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            NotifyPropertyChanged(propName);
            return true;
        }

        private static string PropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            return propertyExpression.Body is MemberExpression member ? member.Member.Name : string.Empty;
        }
    }
}
