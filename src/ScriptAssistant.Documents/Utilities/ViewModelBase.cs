using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Utilities
{
    /// <summary>
    /// Property-changed notice plus IDataErrorInfo whose errors come from the properties'
    /// validation attributes ([Required], [Range], ...).
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged, IDataErrorInfo
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>The first validation error of the property, or "" when it is valid.</summary>
        public virtual string this[string columnName]
        {
            get
            {
                // Only public properties are found. An unknown name counts as valid.
                var property = GetType().GetProperty(columnName);
                if (property == null) return "";
                var results = new List<ValidationResult>();
                // MemberName selects whose validation attributes TryValidateProperty checks.
                var context = new ValidationContext(this) { MemberName = columnName };
                if (Validator.TryValidateProperty(property.GetValue(this), context, results)) return "";
                // When several attributes fail, only the first message shows.
                return results[0].ErrorMessage ?? "";
            }
        }

        /// <summary>
        /// There is no object-level error; each property reports its own.
        /// </summary>
        public string Error => "";
    }
}
