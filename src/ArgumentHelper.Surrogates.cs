using System;
using System.Reflection;

namespace Melretro.SQLsafe.Shared
{
  public static partial class ArgumentHelper
  {
    private sealed partial class SerializableTypeSurrogateSelector
    {
      /// <summary>
      /// Gets the name a field is stored under: its declaring type and its own name.
      /// </summary>
      private static string Qualify(FieldInfo field)
      {
        return field.DeclaringType.FullName + "+" + field.Name;
      }
    }
  }
}
