namespace DRARITEC.Interfaces
{
	public interface IFileServer
	{
		/// <summary>
		/// Returns a stream to the file.
		/// </summary>
		/// <param name="file_name">The path and the file to serve. </param>
		BinFileTransfer GetFile(string file_name);

		/// <summary>
		/// Provide a stream to save to the file name.
		/// </summary>
		/// <param name="file_name">The path and the file to serve. </param>
		void PutFile(string file_name, BinFileTransfer file);
	}
}
