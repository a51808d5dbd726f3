/*
 * Gives typed reads from WMI property collections, plus a dump of one "Name: Value" line per
 * property. Nullable and Get unbox the value, so T must be its exact boxed type or an
 * InvalidCastException follows. Nullable maps a missing value to null.
 */
using System;
using System.Linq;
using System.Management;
using System.Text;

namespace VeldeDor.Diskache {
    static class ManagementObjectExtensions {
        public static T? Nullable<T>(this PropertyDataCollection props, string propertyName) where T : struct {
            var value = props[propertyName].Value;
            if (value != null)
                return (T)value;
            else
                return null;
        }

        public static T Get<T>(this PropertyDataCollection props, string propertyName) {
            return (T)props[propertyName].Value;
        }

        public static string AsString(this PropertyDataCollection props) {
            var sb = new StringBuilder();
            foreach (PropertyData prop in props) {
                sb.Append(prop.Name);
                sb.Append(": ");
                sb.Append(prop.Value);
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
