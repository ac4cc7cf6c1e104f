/*
 * Marker attribute with no members; MainShotCut puts it on its Owner property.
 */
using System;

namespace lorverel.hotkey
{
    public class JsonIgnoreAttribute : Attribute
    {
        public JsonIgnoreAttribute()
        {
        }
    }
}
