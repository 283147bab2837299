// Common - processing messages - metadata - list of child dirs.

using System.Collections.Generic;


namespace DalteNo.SensorsMessages
{

/// <summary>
/// List containing child directories.
/// </summary>
public class ChildDirectoryList
{
	/// <summary>
	/// Success tells whether Directories was filled; Directories may be null.
	/// </summary>
	public bool Success           { get; set; }
	public List<string> Directories { get; set; }
}



}
