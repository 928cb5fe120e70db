/*
 * Sketch property that holds a nested object value and an expansion flag that raises change
 * notifications.
 */
using System.Windows;
using System.Reflection;
using System.Windows.Markup;
using This.Internal;

namespace This.Prototyping {
	public class SketchComplexProperty : SketchProperty {
        public object Value { get; private set; }

        bool _IsExpanded;


		public SketchComplexProperty(object source, object header, PropertyInfo propertyInfo, object value, bool expand) 
            : base(source, header, propertyInfo) {

            this.Value = value;
			// Set through the property, so the initial value also raises a change notification.
			this.IsExpanded = expand;
		}

		public bool IsExpanded {
			get {
				return this._IsExpanded;
			}
			// Raises a notification on every set, even when the value is unchanged.
			set {
				this._IsExpanded = value;
				this.RaisePropertyChanged(() => this.IsExpanded);
			}
		}
    }
}
