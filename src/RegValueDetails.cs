/*
 * Reads one registry value's kind and data when constructed and can later write that same snapshot
 * back under its key. A value that could not be read is held as Unknown with null data, and
 * WriteToRegistry then writes nothing.
 */
using System;
using Microsoft.Win32;

namespace IEDiagDLL
{
    internal class RegValueDetails
    {
        public RegKeyDetails Key
        {
            get { return m_key; }
        }

        public string ValueName
        {
            get { return m_valueName; }
        }

        public RegistryValueKind ValueKind
        {
            get { return m_valueKind; }
        }

        public Object Value
        {
            get { return m_value; }
        }

        public string FullName
        {
            get { return m_key.FullRegKeyName + "\\" + m_valueName; }
        }

        public RegValueDetails(RegKeyDetails key, string valueName)
        {
            m_key = key;
            m_valueName = valueName;

            // The value is read once here; later registry changes do not update this object.
            ReadFromRegistry();
        }

        private void ReadFromRegistry()
        {
            // A missing key gives null here; the null call below throws inside the try and is
            // recorded like a missing value.
            using (RegistryKey regKey = m_key.GetRegKeyReadOnly())
            {
                try
                {
                    // A missing value throws here, and the catch records it as Unknown with a null
                    // value. An expanding string is kept with its variable references.
                    m_valueKind = regKey.GetValueKind(m_valueName);
                    m_value = regKey.GetValue(m_valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                }
                catch
                {
                    m_valueKind = RegistryValueKind.Unknown;
                    m_value = null;
                }
            }
        }

        public void WriteToRegistry()
        {
            // Values that were missing when read are skipped, so writing never creates them.
            if (m_value != null)
            {
                // Writing opens the key with CreateSubKey, so a key that was deleted since the
                // read is created again.
                using (RegistryKey regKey = m_key.GetRegKeyReadWrite())
                {
                    try
                    {
                        regKey.SetValue(m_valueName, m_value, m_valueKind);
                    }

                    // A failed write is passed on, so the restore reports it.
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        private RegKeyDetails m_key;
        private string m_valueName;
        private RegistryValueKind m_valueKind;
        private Object m_value;
    }

}
