/*
 * Serves chunked file uploads into one target directory. One handler reports how many bytes of a
 * file already exist so a client can resume, and the other appends to the file or creates it from
 * the raw request body. Both map the client's file name through GetTargetFileName, which rejects
 * names that resolve outside the directory. OnUploadFileChunk may change the target name before
 * each chunk is written, and OnUploadCompleted fires after a chunk marked complete.
 */
using System;
using System.IO;

namespace DRARITEC.WebService
{
    public class WebSilverlightUpload : MarshalByRefObject
    {
        private string target_path;

        public WebSilverlightUpload(string target_path)
        {
            // A null or empty target falls back to the system temp directory.
            this.target_path = string.IsNullOrEmpty(target_path) ? Path.GetTempPath() : target_path;
        }

        public override object InitializeLifetimeService()
        {
            // Returning null gives this remoted object an unlimited lifetime lease, so its lease
            // does not expire while clients hold a proxy.
            return null;
        }

        private string GetTargetFileName(string filename)
        {
            var base_path = Path.GetFullPath(target_path);
            // The trailing separator makes the prefix check match whole directory names, so a base
            // of "up" does not accept a sibling such as "upload2".
            if (!base_path.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                base_path += Path.DirectorySeparatorChar;
            }

            var combined = Path.Combine(target_path, filename);
            var full_path = Path.GetFullPath(Path.Combine(base_path, filename));
            // Names such as "..\x", or absolute paths, that resolve outside base_path are rejected
            // with HttpCode.Forbidden; the comparison ignores case.
            if (!full_path.StartsWith(base_path, StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException(HttpCode.Forbidden, "Invalid file name {0}", filename);
            }

            return combined;
        }

        public event OnUploadCompleted OnUploadCompleted;

        public event OnUploadFileChunk OnUploadFileChunk;

        public void HttpUploadGetFileInfoHandler(WebRequestParameters parameters, HttpResponseStream response,
            WebClientData client_data)
        {
            var filename = GetTargetFileName(parameters["filename"]);
            response.AddHeader("Content-Type: application/octet-stream");

            var file_info = new FileInfo(filename);
            // Writes "0" for a missing file, so the client starts from the beginning.
            response.WriteLine(file_info.Exists ? file_info.Length.ToString() : "0");
        }

        public void HttpUploadHandler(WebRequestParameters parameters, HttpResponseStream response,
            WebClientData client_data)
        {
            var filename = parameters["filename"];
            // startbyte only decides between appending and creating: with a positive value and an
            // existing file the chunk is added at the end, otherwise the file is created or
            // truncated.
            var where = parameters.IsPresent("startbyte") ? long.Parse(parameters["startbyte"]) : 0;
            // bool.Parse throws on values other than true or false, before any data is read.
            var complete = parameters.IsPresent("complete") && bool.Parse(parameters["complete"]);

            // The chunk length comes from Content-Length, which must be present; exactly that many
            // bytes are read from the raw request stream.
            var remaining = int.Parse(client_data.Headers["CONTENT-LENGTH"]);
            var target_file_name = GetTargetFileName(filename);

            if (OnUploadFileChunk != null)
            {
                // The handler may redirect the write by changing the name, and this happens after
                // the directory check.
                OnUploadFileChunk(ref target_file_name, client_data);
            }

            Log.Warning("Upload: {0}. pos: {1}, size : {2}", target_file_name, where, remaining);

            using (var stream = where > 0 && File.Exists(target_file_name)
                ? File.Open(target_file_name, FileMode.Append)
                : File.Create(target_file_name))
            {
                var buffer = new byte[4096];

                Log.Info("Work on {0}. Pos : {1}", stream.Name, stream.Position);

                while (remaining > 0)
                {
                    var get = Math.Min(buffer.Length, remaining);
                    var received = client_data.RequestStream.BaseStream.Read(buffer, 0, get);
                    // An early end of stream throws, leaving the bytes already written in the
                    // file.
                    if (received == 0)
                    {
                        throw new Exception(String.Format("Incomplete upload data ({0} bytes missing)", remaining));
                    }
                    stream.Write(buffer, 0, received);
                    remaining -= received;
                }

                stream.Close();
            }

            if (complete)
            {
                Log.Warning("[Upload] {0} uploaded in {1} !!", filename, target_file_name);
                if (OnUploadCompleted != null)
                {
                    OnUploadCompleted(target_file_name, client_data);
                }
            }
        }
    }
}
