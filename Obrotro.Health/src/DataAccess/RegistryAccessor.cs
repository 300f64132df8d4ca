using Obrotro.Health.Utilities;
using Microsoft.Win32;
using System;

namespace Obrotro.Health.DataAccess
{
    /// <summary>
    /// Every registry read passes through the replaceable GetValueMethod delegate; writes go
    /// straight to the registry.
    /// </summary>
    public static class RegistryAccessor
    {
        #region Delegate_GetValueMethod
        /// <summary>
        /// Gets the value information.
        /// </summary>
        /// <param name="rk">The rk.</param>
        /// <param name="subKeyName">Name of the sub key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="defaultValue">The default Value to Return.</param>
        /// <returns></returns>

        public delegate object Delegate_GetValueMethod(RegistryKey rk, string subKeyName, string valueName, object defaultValue);        
        
        /// <summary>
        /// The get value method.
        /// </summary>
        public static Delegate_GetValueMethod GetValueMethod;
        #endregion

        #region Constructor
        /// <summary>
        /// Initializes the <see cref="RegistryAccessor"/> class.
        /// </summary>
        static RegistryAccessor()
        {
            // The Registry Accessor base class can only go to the actual Registry Accessor
            GetValueMethod = new Delegate_GetValueMethod(GetValueImpl);
        }
        #endregion
        
        #region GetValue<T>
        /// <summary>
        /// Gets the object value from the registry.
        /// </summary>
        /// <param name="rk">The rk.</param>
        /// <param name="subKeyName">Name of the sub key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <returns></returns>
        public static object GetValue(RegistryKey rk, string subKeyName, string valueName)
        {
            // The null default lets the array overload treat null as "not found under this key".
            return GetValueMethod(rk, subKeyName, valueName, null);
        }

        /// <summary>
        /// Gets the object value from the registry
        /// </summary>
        /// <param name="rkArray">The Array of Registry Keys to search.</param>
        /// <param name="subKeyName">The registry key.</param>
        /// <param name="valueName">The registry value.</param>
        /// <returns>The Registry Value (be sure to Convert it into the proper return type).</returns>
        public static object GetValue(this RegistryKey[] rkArray, string subKeyName, string valueName)
        {
            // Keys are tried in array order and the first non-null value wins, so earlier keys
            // take precedence. With the default implementation, a null entry returns null and is
            // skipped.
            foreach (RegistryKey rk in rkArray)
            {
                object lookedUpValue = GetValue(rk, subKeyName, valueName);
                if (lookedUpValue != null)
                    return lookedUpValue;
            }

            return null;
        }

        /// <summary>
        /// Gets the value information.
        /// </summary>
        /// <param name="rk">The rk.</param>
        /// <param name="subKeyName">Name of the sub key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="defaultValue">The default Value to Return.</param>
        /// <returns></returns>
        public static object GetValue(RegistryKey rk, string subKeyName, string valueName, object defaultValue)
        {
            return GetValueMethod(rk, subKeyName, valueName, defaultValue);
        }
        
        /// <summary>
        /// Gets the value implementation.
        /// </summary>
        /// <param name="rk">The rk.</param>
        /// <param name="subKeyName">Name of the sub key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="defaultValue">The default Value to Return.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static object GetValueImpl(RegistryKey rk, string subKeyName, string valueName, object defaultValue)
        {
            object retVal = defaultValue;
            // A null root key returns defaultValue without checking subKeyName. With a non-null
            // key, an empty subKeyName throws outside the try, so the caller sees it. A missing
            // subkey or value, or an exception during the read, also gives defaultValue; the
            // exception is logged without its inner exceptions.
            if (rk != null)
            {
                if (string.IsNullOrEmpty(subKeyName))
                    throw new ArgumentNullException("subKeyName");

                try
                {
                    // OpenSubKey opens read-only and returns null when the subkey is absent.
                    RegistryKey subKey = rk.OpenSubKey(subKeyName);
                    if (subKey != null)
                    {
                        retVal = subKey.GetValue(valueName, defaultValue);
                        subKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceException(System.Reflection.MethodBase.GetCurrentMethod().Name, ex, true, false);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Gets the object value from the registry as a generically typed Variable. 
        /// </summary>
        /// <typeparam name="T">The type of data to Return.</typeparam>
        /// <param name="rk">The RegistryKey to access from.</param>
        /// <param name="subKeyName">The registry key to retrieve.</param>
        /// <param name="valueName">The registry value to retrieve.</param>
        /// <param name="defaultValue">The default value to return.</param>
        /// <returns>The Value, or defaultValue if Value could not be Retrieved.</returns>
        /// <remarks>This method only works for int and bool types.</remarks>
        public static T GetValue<T>(RegistryKey rk, string subKeyName, string valueName, T defaultValue) where T : struct
        {
            // Resolves to the array overload with a single key.
            return GetValue(new RegistryKey[] { rk }, subKeyName, valueName, defaultValue);
        }

        /// <summary>
        /// Gets the object value from the registry as a generically typed Variable. 
        /// </summary>
        /// <typeparam name="T">The type of data to Return.</typeparam>
        /// <param name="rkArray">The Array of RegistryKey to access from.</param>
        /// <param name="subKeyName">The registry key to retrieve.</param>
        /// <param name="valueName">The registry value to retrieve.</param>
        /// <param name="defaultValue">The default value to return.</param>
        /// <returns>The Value, or defaultValue if Value could not be Retrieved.</returns>
        /// <remarks>This method only works for int and bool types.</remarks>
        public static T GetValue<T>(this RegistryKey[] rkArray, string subKeyName, string valueName, T defaultValue) where T : struct
        {
            T retVal = defaultValue;
            // The lookup uses a null default so that "missing" can be detected; defaultValue is
            // applied only in this method.
            object lookupVal = GetValue(rkArray, subKeyName, valueName);
            if (lookupVal != null)
            {
                // Only int and bool are converted; any other struct type returns defaultValue even
                // when a value exists. Conversion errors are not caught: the string "abc" read as
                // int throws FormatException. For bool, a DWORD 2 gives true and 0 gives false.
                // The string "1" throws, because Convert.ToBoolean accepts only "True" or "False"
                // from strings.
                if (typeof(T) == typeof(int))
                {
                    retVal = (T)(object)Convert.ToInt32(lookupVal);
                }
                else if (typeof(T) == typeof(bool))
                {
                    retVal = (T)(object)Convert.ToBoolean(lookupVal);
                }
            }

            return retVal;
        }
        #endregion

        #region SetValue
        /// <summary>
        /// Sets the value information.
        /// </summary>
        /// <param name="rk">The rk.</param>
        /// <param name="subKeyName">Name of the sub key.</param>
        /// <param name="valueName">Name of the value.</param>
        /// <param name="value">The Value.</param>
        /// <param name="kind">The kind.</param>
        /// <returns></returns>
        public static bool SetValue(
            RegistryKey rk,
            string subKeyName,
            string valueName,
            object value,
            RegistryValueKind kind)
        {
            bool retVal = false;

            if (rk != null)
            {
                try
                {
                    // CreateSubKey opens the subkey for writing and creates any missing levels.
                    // The method returns false for a null root key or on any exception, such as
                    // access denied or a value that does not fit kind; the exception is logged.
                    using (RegistryKey subKey = rk.CreateSubKey(subKeyName))
                    {
                        if (subKey != null)
                        {
                            subKey.SetValue(valueName, value, kind);
                            retVal = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceException(System.Reflection.MethodBase.GetCurrentMethod().Name, ex, true, false);
                }
            }

            return retVal;
        }
        #endregion
    }
}
