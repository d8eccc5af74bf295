/*
 * Parses the binary recent-files list: a header, a document count, then for each entry two skipped
 * fields followed by the document fields. Strings are read as BinaryReader's length-prefixed UTF-8
 * strings.
 */
using System.IO;

internal static class DocumentReader
{
	public static DocumentEntry[] ReadDocuments( BinaryReader reader)
	{
		// The header values are read only to move the stream forward.
		reader.ReadUInt32();
		reader.ReadInt64();
		var documentCount = reader.ReadUInt32();

		return Enumerable.Range( 1, (int)documentCount).Select( x =>
		{
			reader.ReadInt64();
			reader.ReadBoolean();
			return ReadDocument( reader);
		}).ToArray();
	}

	private static DocumentEntry ReadDocument(BinaryReader reader)
	{
		var path = reader.ReadString();
		var fileName = reader.ReadString();
		// The stored Int64 is used as DateTime ticks.
		var lastOpened = new DateTime(reader.ReadInt64());
		var fileSize = reader.ReadInt32();
		var fileType = reader.ReadString();
		var lastPage = reader.ReadString().Trim();

		return new DocumentEntry(path, fileName, lastOpened, fileSize, fileType, lastPage);
	}
}
