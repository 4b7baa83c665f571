/*
 * Holds the two field kinds, scalar and tabular, as strings.
 */
using System;

namespace DiscoveryService.Utils
{
    class FieldType
    {
        internal const String SCALAR = "scalar";
        internal const String TABULAR = "tabular";
    }
}
