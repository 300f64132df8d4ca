// Stand-in for .NET's System.Management (WMI): the rows of a query, walked by foreach.
using System;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// Holds rows the searcher built in full before returning; each GetEnumerator starts a new pass
    /// from the first row.
    /// </summary>
    public class ManagementObjectCollection
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        public class ManagementObjectEnumerator : IDisposable
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current
            {
                get { return objects[index]; }
            }

            public bool MoveNext()
            {
                if (index < objects.Count)
                {
                    index++;
                }
                return index < objects.Count;
            }

            public void Dispose()
            {
            }
        }
    }
}
