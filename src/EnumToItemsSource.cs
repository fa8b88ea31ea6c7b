/*
 * Gives XAML every value of the enum type passed to the constructor, each as an anonymous object
 * with key set to its integer value and value set to its name; unboxing to int needs an int-based
 * enum.
 */
using System;
using System.Linq;
using System.Windows.Markup;

namespace BriroFen
{
   public class EnumToItemsSource : MarkupExtension
   {
      private readonly Type _type;

      public EnumToItemsSource(Type type)
      {
         _type = type;
      }

      public override object ProvideValue(IServiceProvider serviceProvider)
      {
         return Enum.GetValues(_type)
                    .Cast<object>()
                    .Select(e => new { key = (int)e, value = e.ToString() }); // key, value pair on items
      }
   }
}
