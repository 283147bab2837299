/*
 * Describes one library for an app update and can be serialized both as a data contract with
 * camel-case names and as a protobuf message with fields 1 to 10. The parameterless constructor is
 * for protobuf. The other constructor copies each value from an AssemblyDefinition, but it leaves
 * Tags unset.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using ProtoBuf;

namespace DalteNo.TeamServerMessages.AppUpdate
{
	[DataContract]
    [ProtoContract]
	public class LibraryDTM
	{
        [DataMember(Name = "classCount")] [ProtoMember(1)]
		public int ClassCount { get; set; }

        [DataMember(Name = "externalDate")] [ProtoMember(2)]
		public ulong ExternalDate { get; set; }

        [DataMember(Name = "file")] [ProtoMember(3)]
		public string File { get; set; }

        [DataMember(Name = "hash")] [ProtoMember(4)]
		public string Hash { get; set; }

        [DataMember(Name = "internalDate")] [ProtoMember(5)]
		public ulong InternalDate { get; set; }

        [DataMember(Name = "manifest")] [ProtoMember(6)]
		public string Manifest { get; set; }

        [DataMember(Name = "url")] [ProtoMember(7)]
		public string Url { get; set; }

        [DataMember(Name = "usedClassCount")] [ProtoMember(8)]
		public int UsedClassCount { get; set; }

        [DataMember(Name = "version")] [ProtoMember(9)]
		public string Version { get; set; }

        [DataMember(Name = "tags")] [ProtoMember(10)]
        public string Tags { get; set; }

		/// <summary>
		/// Empty constructor for protobuf
		/// </summary>
		public LibraryDTM()
		{
		}

		/// <summary>
		/// Creates an object from an assembly definition
		/// </summary>
		/// <param name="assembly">Assembly definition containing relevant information</param>
		public LibraryDTM(AssemblyDefinition assembly)
		{
			// A FilePath of C:\app\x.dll gives the Url "file:/C:\app\x.dll", and the next line
			// gives the File "x.dll".
			this.Url = "file:/" + assembly.FilePath;
			this.File = Path.GetFileName(assembly.FilePath);
			this.Hash = assembly.FileHash;
			// InternalDate takes the epoch compile date and ExternalDate takes the epoch date when
			// the file was last modified.
			this.InternalDate = assembly.EpochCompileDate;
			this.ExternalDate = assembly.EpochFileLastModifiedDate;
			this.Manifest = assembly.AssemblyFullName;
			this.ClassCount = assembly.ClassCount;
			this.UsedClassCount = assembly.UsedClassCount;
			this.Version = assembly.Version;
		}
	}
}
