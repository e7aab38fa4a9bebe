/*
 * Initializes the formatter's type tables only when the validation event reports the product as
 * active.
 */
namespace TalraZo.System.Runtime.Serialization.Formatters.Binary
{
    using global::System;

    public sealed partial class BinaryFormatter
    {
        private static void OnAssemblyValidated(object sender, ProductEventArgs e)
        {
            if (e.IsActive)
            {
                InitializeTypeTables();
            }
        }
    }
}
