using System.Collections.Generic;
using System.IO;

using AllaRo.api;

namespace AllaRo.file
{
	/// <summary>
	/// Interface that represents a mechanism that will write a format to file.
	/// </summary>
	public interface WriterInterface
	{
		/// <summary>
		/// Sets the output file point count of the point count to write to file.
		/// </summary>
		/// <param name="file">the file stream to write point count to.</param>
		/// <param name="pointCount">the point count to write.</param>
		void setOutputFile(FileStream file, long pointCount);
		
		/// <summary>
		/// Writes the points to file.
		/// Note: Call this method in a loop until all the points have been written.
		/// </summary>
		/// <param name="points">the list of points to write.</param>
		void writePoints(List<KPoint> points);
		
		/// <summary>
		/// Closes the file after writing all the points.
		/// </summary>
		void close();
	}
}
