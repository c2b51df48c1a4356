/*
 * Loads an embedded resource from the executing assembly into a byte array, matching the requested
 * name as a suffix of each full manifest name, so service_template matches a full name that ends
 * with it.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Ozeki
{
    public static class OzResourceManagerSimple
    {
        public static bool TryGetResource(string resourceName, out byte[] resourceBytes)
        {
            resourceBytes = null;
            
            var assembly = Assembly.GetExecutingAssembly();
			
            var resourceFullName = assembly
                .GetManifestResourceNames()
                .FirstOrDefault(x => x.EndsWith(resourceName));
            
            // With no name ending in resourceName the result is false with a null array; if
            // several match, the first listed wins.
            if ( resourceFullName == null)
            {
                return false;
            }
            
            try
            {
                using (var manifestResourceStream = assembly.GetManifestResourceStream(resourceFullName))
                {
                    resourceBytes = new byte[manifestResourceStream.Length];
                    manifestResourceStream.Read (resourceBytes, 0, resourceBytes.Length);
                    return true;
                }
            }
            catch (Exception)
            {
                // Any failure while opening or reading the stream also gives false.
                return false;
            }
        }
    }
}
