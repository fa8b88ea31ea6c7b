using System;
using System.Windows.Markup;
using System.Linq;

namespace BriroFen
{
    public class EnumToItemsSource : MarkupExtension
    {
        private readonly Type _type;

        public EnumToItemsSource(Type type)
        {
            _type = type;
        }

        /// <summary>
        /// Yields one { Value, Name } pair per member; (int)e throws InvalidCastException if the
        /// enum is not int-based.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Enum.GetValues(_type)
                .Cast<object>()
                .Select(e => new { Value = (int)e, Name = e.ToString() });
        }
    }
}
