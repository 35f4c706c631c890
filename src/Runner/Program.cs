/*
 * Starts a Windows Forms viewer after registering a handler that supplies assemblies the runtime
 * cannot find from compressed byte arrays embedded in this executable. Resolver maps a few
 * requested names to other file names, fetches the matching entry from the "temp" resource set,
 * inflates it with Decompress and loads it from memory, caching each result by file name. Main
 * itself touches no SMath type; those are first needed inside Init.Start, which runs after the
 * handler is attached.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Reflection;

namespace Runner
{
	internal class Program
	{
        //dictionary to hold file->resolved assembly mappings
        private static Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

        //lock object for thread-safe dictionary usage
        private static object locker = new object();

        [STAThread]
		private static void Main(String[] args) 
		{
			//add eventhandler for unresolved assemblies.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(Resolver);

            Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

            Init.Start();
		}

		//retrieve requested assembly from resources (dll as compressed bytes)
		private static Assembly Resolver(object sender, ResolveEventArgs e)
		{
            // Monitor locks are re-entrant, so a nested resolve raised on the same thread while
            // Assembly.Load runs still gets in.
            lock (locker)
            {
                AssemblyName assemblyName = new AssemblyName(e.Name);

                //determine file name including extension
                string fileName = assemblyName.Name + ".dll";

                // Example: a request for "canvas, Version=…" gives Name "canvas", then
                // "canvas.dll", which is looked up as "SMath.Controls.dll".
                if (fileName.Equals("ioman.dll", StringComparison.OrdinalIgnoreCase))
                    fileName = "SMath.Manager.dll";
                else if (fileName.Equals("canvas.dll", StringComparison.OrdinalIgnoreCase))
                    fileName = "SMath.Controls.dll";
                else if (fileName.Equals("SyLib.dll", StringComparison.OrdinalIgnoreCase))
                    fileName = "SMath.Math.Symbolic.dll";
                else if (fileName.Equals("NuLib.dll", StringComparison.OrdinalIgnoreCase))
                    fileName = "SMath.Math.Numeric.dll";

                // Satellite resource assemblies are declined, leaving the runtime to fall back to
                // neutral resources.
                if (fileName.ToLower().EndsWith(".resources.dll"))
                    return null;
                
                //retrieve bytes
                try
                {
                    if (assemblies.ContainsKey(fileName))
                        return assemblies[fileName];
                    
                    // Storing null first means a repeated request for this name, during loading or
                    // after a failure, returns null instead of loading again.
                    assemblies.Add(fileName, null);
                    
                    Assembly executingAssembly = Assembly.GetExecutingAssembly();

                    System.Resources.ResourceManager manager = new System.Resources.ResourceManager("temp", executingAssembly);

                    if (manager == null)
                        MessageBox.Show(string.Format("No Resources found in '{0}'.", executingAssembly.GetName().Name));

                    // The entry must be the compressed DLL stored as a byte array, since it is
                    // cast to one below.
                    object resourceObject = manager.GetObject(fileName);
                    if (resourceObject == null)
                    {
                        MessageBox.Show(string.Format("No '{0}' found in '{1}'.", fileName, executingAssembly.GetName().Name));
                        return null;
                    }

                    byte[] data = Decompress((byte[])resourceObject);

                    Assembly assembly = Assembly.Load(data);
                    assemblies[fileName] = assembly;
                    return assembly;
                }catch(Exception)
                {
                    MessageBox.Show(string.Format("Unhandled exception while loading: '{0}'.", fileName));
                    return null;
                }
            }
		}

        //helper method to decompress byte stream
        private static byte[] Decompress(byte[] data)
        {
            MemoryStream outMemoryStream = new System.IO.MemoryStream();
            using (MemoryStream inputStream = new System.IO.MemoryStream(data))
            {
                // leaveOpen is true; the input stream is disposed by the outer using instead.
                using (DeflateStream deflate = new System.IO.Compression.DeflateStream(inputStream, System.IO.Compression.CompressionMode.Decompress, true))
                {
                    // Inflates in 100-byte chunks until Read returns 0 at the end of the
                    // compressed data.
                    int size = 100;
                    int read;
                    byte[] bytes = new byte[size];
                    while ((read = deflate.Read(bytes, 0, bytes.Length)) != 0)
                    {
                        outMemoryStream.Write(bytes, 0, read);
                    }
                    // Rewinds so the whole inflated output can be copied into an array of exactly
                    // its length.
                    outMemoryStream.Position = 0;

                    byte[] bufferOut = new byte[outMemoryStream.Length];
                    outMemoryStream.Read(bufferOut, 0, bufferOut.Length);

                    return bufferOut;
                }
            }
        }
    }

    internal class Init
    {
        /// <summary>
        /// Hands the executing assembly to Worksheets, then blocks in the message loop until the
        /// Viewer form closes.
        /// </summary>
        public static void Start()
        {
            new SMath.Viewer.Worksheets(Assembly.GetExecutingAssembly());
            Application.Run(new SMath.Viewer.Viewer(string.Empty, true, true, ""));
        }
    }
}
