/*
 * Serves files from one directory over HTTP. HttpDownloadHandler resolves the request's relative
 * uri against the root, normalizes it, lets the virtual AuthorizeFile reject it, picks a MIME type
 * and streams the file in 1024-byte chunks after the headers. WebHttpAssemblyDownload narrows the
 * root to one assembly's directory and allows only that assembly, the referenced assemblies found
 * beside it and its satellite resource assemblies. AssemblyInspector reads references inside a
 * temporary AppDomain.
 */
using System;
using System.IO;
using System.Collections.Generic;
using MimeKit;

namespace DRARITEC.WebService
{
    /// <summary>
    /// Gives access to the content of a directory to http
    /// </summary>
    public class WebHttpDownload : MarshalByRefObject
    {
        /// <summary>
        /// Windows content sniffing from urlmon. The MIME string comes back as a pointer in
        /// ppwzMimeOut, which the caller reads as UTF-16 and frees with FreeCoTaskMem.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("urlmon.dll", 
         CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern uint FindMimeFromData( 
            uint pBC,
            [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPStr)] 
            string pwzUrl, 
            [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPArray)] 
            byte[] pBuffer, 
            uint cbSize, 
            [System.Runtime.InteropServices.MarshalAs(
            System.Runtime.InteropServices.UnmanagedType.LPStr)] 
            string pwzMimeProposed, 
            uint dwMimeFlags, 
            out uint ppwzMimeOut, 
            uint dwReserverd);
        
        /// <summary>
        /// Root directory, made absolute in the constructor so that full paths can be compared
        /// against it by prefix.
        /// </summary>
        private string files_path;
        
        protected string FilesPath
        {
        	get 
        	{
        		return files_path;
        	}
        }

        public WebHttpDownload(string files_path)
        {
            this.files_path = Path.GetFullPath(files_path);
        }
        
        /// <summary>
        /// A null lease means the remoting lifetime never expires.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void HttpDownloadHandler(
            WebRequestParameters parameters, 
            HttpResponseStream response,
            WebClientData client_data)
        {
        	// GetFullPath collapses '..' segments before authorization: with root /srv/files, the
        	// relative uri '../etc/x' becomes /srv/etc/x and is refused by AuthorizeFile. A rooted
        	// relative uri replaces the root in Path.Combine and is checked by its full path in
        	// the same way.
        	string filename = Path.GetFullPath(Path.Combine(files_path, client_data.RelativeUri));
        	Log.Debug("[Download] Download request for {0}", filename);
        	DateTime time_start = DateTime.Now;
        	
           	// Passed by ref, so an override may substitute another path; the overrides shown only
           	// validate it.
           	AuthorizeFile(ref filename);

            if (File.Exists(filename) == false)
            {
                throw new HttpException(404, "File not found: {0}", filename);
            }

            string mime_type = getMimeFromFile(filename);
            FileInfo finf = new FileInfo(filename);

            // Content-Length is the file size on disk. The headers must go out before the body is
            // written to BaseStream.
            response.AddHeader("Cache-Control: private, max-age=0, no-cache", true);
            response.AddHeader("Content-Type: " + mime_type);
            response.AddHeader("Content-Length: " + finf.Length);

            response.SendHeaders();

            byte[] buffer = new byte[1024];
            int read;
            using (FileStream fs = File.OpenRead(filename))
            {
                while ((read = fs.Read(buffer, 0, 1024)) > 0)
                {
                    response.BaseStream.Write(buffer, 0, read);
                }
            }
            response.Flush();
            Log.Debug("[Download] file served in {0} msec", ((DateTime.Now - time_start).TotalMilliseconds));
        }
        
        /// <summary>
        /// Allows the root itself or any path below it. The root gets a trailing separator before
        /// the prefix test, so with root /srv/files the path /srv/files2/a is refused while
        /// /srv/files/a passes. The root directory itself passes here but then fails File.Exists
        /// and gets a 404.
        /// </summary>
        protected virtual void AuthorizeFile(ref string filename)
        {
            string base_path = files_path;
            if (!base_path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !base_path.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                base_path += Path.DirectorySeparatorChar;
            }
            if (files_path != filename &&
                !filename.StartsWith(base_path, StringComparison.Ordinal))
            {
                throw new HttpException( HttpCode.Forbidden, "Forbidden. You are not authorized to view this directory" );
            }
        	
        }

        public string getMimeFromFile(string filename)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException(filename + " not found");
            }

            // On Unix the type comes only from the file name; elsewhere, up to the first 256 bytes
            // are sniffed with FindMimeFromData.
            if (System.Environment.OSVersion.Platform == PlatformID.Unix) {
                return MimeTypes.GetMimeType(filename);
            }
            
            byte[] buffer = new byte[256];
            using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read))
            {
                if (fs.Length >= 256)
                {
                    fs.Read(buffer, 0, 256);
                }
                else
                {
                    fs.Read(buffer, 0, (int)fs.Length);
                }
            }
            
            try
            {
                UInt32 mimetype;
                FindMimeFromData(0, null, buffer, 256, null, 0, out mimetype, 0);
                IntPtr mimeTypePtr = new IntPtr(mimetype);
                string mime_type = System.Runtime.InteropServices.Marshal.PtrToStringUni(mimeTypePtr);
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(mimeTypePtr);
                // work-around for FindMimeFromData() unsuccessful detection of javascript and CSS
	            if (filename.EndsWith("js"))
	            {
	                mime_type = "application/x-javascript";
	            }
	            else if (filename.EndsWith("css"))
	            {
	                mime_type = "text/css";
	            }
                return mime_type;
            }
            catch (Exception)
            {
                // Any exception on the native path falls back to the name-based lookup.
                return MimeTypes.GetMimeType(filename);
            }
        }
    }

    /// <summary>
    /// A download root limited to one assembly: the root is the assembly's directory, and only the
    /// assembly itself and the names in AvailableReferencedAssemblies may be fetched.
    /// </summary>
    public class WebHttpAssemblyDownload : WebHttpDownload
    {
        string original_assembly;
        public string[] ReferencedAssemblies;
        public string[] AvailableReferencedAssemblies;
        
        // hide from the client those references that are part of the framework:
        // it's assumed the client knows about his environment.
        readonly string[] IgnoreAssemblies = { 
        	"System.Xml.dll", 
        	"System.Xml.Serialization.dll", 
        	"System.Reactive.dll", 
        	"System.Windows.dll",
        	"System.Windows.Controls.dll"
        };

        public WebHttpAssemblyDownload(string assembly_filepath) 
            : base(Path.GetDirectoryName(Path.GetFullPath(assembly_filepath)) + "/")
        {
            original_assembly = Path.GetFileName(assembly_filepath);

            List<string> available_references = new List<string>();
            AddReferencedAssemblies(assembly_filepath, available_references);
            // Satellite assemblies are searched in every subdirectory; for App.dll the pattern is
            // App.resources.dll. Cutting off the FilesPath prefix leaves a relative name such as
            // fr/App.resources.dll, which AuthorizeFile later combines with FilesPath again.
            foreach (string resources_file in Directory.GetFiles(FilesPath, Path.ChangeExtension(original_assembly, ".resources.dll"), SearchOption.AllDirectories))
            {
                string ref_asm = resources_file.Substring(FilesPath.Length);
                Log.Warning("Add localization dll: {0}", ref_asm);
                available_references.Add(ref_asm);
            }
            
            foreach (string ref_asm in IgnoreAssemblies)
            {
                if (available_references.Contains(ref_asm))
                {
                    available_references.Remove(ref_asm);
                }
            }
            
            AvailableReferencedAssemblies = available_references.ToArray();
        }
        
        /// <summary>
        /// Walks references depth-first, adding each one that exists as a file in FilesPath and
        /// then its own references. Adding a name before recursing, after the Contains check, stops
        /// cycles and repeats. ReferencedAssemblies is assigned only while null, so it keeps the
        /// direct references of the top assembly, including those not on disk.
        /// </summary>
        void AddReferencedAssemblies(string assembly_filepath, List<string> available_references)
        {
            System.Reflection.AssemblyName[] refs = AssemblyInspector.GetReferencedAssemblies(assembly_filepath);
            string[] referenced = Array.ConvertAll<System.Reflection.AssemblyName, string>(refs, an => an.Name + ".dll");
            if (ReferencedAssemblies == null)
            {
                ReferencedAssemblies = referenced;
            }
            foreach (string ref_asm in referenced)
            {
                if (!available_references.Contains(ref_asm) &&
                    File.Exists(Path.Combine(FilesPath, ref_asm)))
                {
                    available_references.Add(ref_asm);
                    AddReferencedAssemblies(Path.Combine(Path.GetDirectoryName(assembly_filepath), ref_asm), available_references);
                }
            }
        }

        /// <summary>
        /// Replaces the base prefix check with an exact list: the requested full path must equal
        /// FilesPath combined with the main assembly name or with one entry of
        /// AvailableReferencedAssemblies.
        /// </summary>
        protected override void AuthorizeFile(ref string filename)
        {
            string fname = filename;
            if (fname != Path.Combine(FilesPath, original_assembly) &&
                Array.Find(AvailableReferencedAssemblies, ref_asm => Path.Combine(FilesPath, ref_asm) == fname) == null)
            {
				throw new HttpException(HttpCode.Forbidden, "You are not allowed to download {0}", fname );
            }
        }
    }

    public class AssemblyInspector : MarshalByRefObject
    {
    	// needed so that the AssemblyName instance are deserializable in the host domain
    	public static System.Reflection.AssemblyName[] GetReferencedAssemblies(string assembly_file_name)
    	{
    		// References are read in a throwaway domain, so the reflection-only load does not stay
    		// in the calling domain; the finally block unloads that domain whether or not reading
    		// succeeds.
    		AppDomain domain = AppDomain.CreateDomain("temp");
    		// The inspector is created inside the temporary domain and used through a proxy, so
    		// LoadAndGetReferencedAssemblies runs there.
    		AssemblyInspector inspector = (AssemblyInspector)domain.CreateInstanceAndUnwrap(
						                                    typeof(AssemblyInspector).Assembly.FullName, 
						                                    typeof(AssemblyInspector).FullName);
    		try
    		{
	    		 return inspector.LoadAndGetReferencedAssemblies(assembly_file_name);
    		}
    		finally
    		{
    			AppDomain.Unload(domain);
    		}
    	}
    	
    	private System.Reflection.AssemblyName[] LoadAndGetReferencedAssemblies(string assembly_file_name)
    	{
    			return System.Reflection.Assembly.ReflectionOnlyLoadFrom(assembly_file_name).GetReferencedAssemblies();
    	}
    }

}
