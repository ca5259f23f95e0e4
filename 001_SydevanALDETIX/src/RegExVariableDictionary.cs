/*
 * A string-keyed dictionary of objects, adding no members of its own.
 */
using System.Collections.Generic;

namespace Sydevan.ALDETIX
{
    public class RegExVariableDictionary : Dictionary<string, object>
    { }
}
