/*
 * Keeps named files as byte arrays, listed in a catalog of directory items. The files are loaded
 * from and stored to a backing store, and an IsDirty flag goes with them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Agilent.ModularInstruments.Core.FileSystem
{
	[Obfuscation(Exclude = true)]
	public interface IDirectoryItem
	{
		int Version { get; }
		string Name { get; }
		int Size { get; set; }
		DateTime LastModified { get; set; }
		int CompareTo(object obj);
	}

	public interface IFileSystem
	{
		void LoadFromBackingStore();
		void StoreToBackingStore();
		bool IsDirty { get; }

		List<IDirectoryItem> Catalog { get; }

		void Remove(string name);
		void Write(string name, byte[] contents);
		byte[] Read(string name);
	}
}
