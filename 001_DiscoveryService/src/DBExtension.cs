/*
 * Creates a parameter through the command's own provider, sets its name and value, and returns it
 * without adding it to the command.
 */
using System.Data.Common;

namespace DiscoveryService
{
    internal static class DBExtension
    {
        internal static DbParameter GetParameter(this DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            return parameter;
        }
    }
}
