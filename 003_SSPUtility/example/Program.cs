using System;

namespace SSPUtility.Example
{
    /// <summary>
    /// Prints the package version; run it from a folder two levels below the package's
    /// AppxManifest.xml.
    /// </summary>
    static class Program
    {
        static void Main()
        {
            Console.WriteLine(StoreHelper.GetStoreVersion());
        }
    }
}
