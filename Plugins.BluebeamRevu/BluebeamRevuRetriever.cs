/*
 * Finds the document open in a Revu or Bluebeam Batch window by matching the window title against
 * Revu's recent-files list. GetDocumentInfo takes a base name from the title, refreshes the cached
 * list for that product major version, then looks the name up. A version's binary file is read
 * again only when its last write time changes or the file first appears.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.BluebeamRevu;

/// <summary>
/// Retrieves document information from Bluebeam Revu application.
/// </summary>
[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.PreventCaching)]
public class BluebeamRevuRetriever : DocumentRetreiverBase
{
	/// <summary>
	/// The UTC last write time of each version's recent-files file at the moment it was read, used
	/// to skip files that have not changed.
	/// </summary>
	private readonly Dictionary<int, DateTime> _lastReadTimeByProduct = new();
	/// <summary>
	/// For each major version, the entries keyed by file name without extension.
	/// </summary>
	private readonly Dictionary<int, IReadOnlyDictionary<string, DocumentEntry>> _documentsByProduct = new();

	protected override bool CheckForProcess(ApplicationInfo application)
	{
		if (application.ProcessName is null)
		{
			return false;
		}

		return application.ProcessName.IsAnyOfIgnoringCase("Revu", "BatchTool");
	}

	protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
	{
		// The major version selects the recent-files folder, so without it no lookup can be made.
		if (application.ProductMajorPart is null)
		{
			return null;
		}

		try
		{
			var docBaseName = ExtractDocumentBaseName( application.WindowTitle);
			if (docBaseName is null)
			{
				return null;
			}

			UpdateProductDocumentsIfNeeded( application.ProductMajorPart.Value);
			// Trailing underscores are dropped before the lookup, so the title name "Plan_"
			// matches the key "Plan".
			var document = _documentsByProduct.GetValueOrDefault( application.ProductMajorPart.Value)?.GetValueOrDefault( docBaseName.TrimEnd('_'));
			if (document is null)
			{
				ApplicationLog.WriteInfo($"Document ({docBaseName}) not found in recent documents list");
				return null;
			}

			return CreateDocumentInfo(document);
		}
		catch (Exception ex)
		{
			// Any failure is logged and treated as no document.
			ApplicationLog.WriteError(ex);
			return null;
		}
	}

	/// <summary>
	/// Extracts the base name of the document from the window title.
	/// </summary>
	/// <param name="windowTitle">Title of the window.</param>
	/// <returns>Base name of the document.</returns>
	private string? ExtractDocumentBaseName(string? windowTitle)
	{
		if (string.IsNullOrEmpty(windowTitle))
		{
			return null;
		}

		// Takes the text before a trailing " - Revu", so "Plan - Revu" gives "Plan"; if that
		// fails, the batch-tool form is tried.
		var result = GetNameByRegexp(@"^(.*)(?= - Revu$)", windowTitle);
		// Drops an optional leading "* ", so "* Plan - Bluebeam Batch" gives "Plan".
		result ??= GetNameByRegexp(@"^(?:\*\s)?(.*)(?= - Bluebeam Batch$)", windowTitle);

		return result;
	}

	private void UpdateProductDocumentsIfNeeded(int productMajorPart)
	{
		var filePath = GetRecentFilesFilePath( productMajorPart);
		var file = new FileInfo(filePath);

		if (!file.Exists)
		{
			// Logs once and caches an empty list. No read time is stored, so once the file appears
			// its write time differs and the file is read.
			if (!_documentsByProduct.ContainsKey(productMajorPart))
			{
				ApplicationLog.WriteError( $"Bluebeam Revu recent files file not found at {file.FullName}" );
				_documentsByProduct.Add( productMajorPart, ReadOnlyDictionary<string, DocumentEntry>.Empty );
			}
			return;
		}

		// Check if the file has been modified since the last read
		if (_documentsByProduct.GetValueOrDefault( productMajorPart) is not null && file.LastWriteTimeUtc == _lastReadTimeByProduct.GetValueOrDefault( productMajorPart))
		{
			return;
		}

		// When several entries share a base name, the one opened most recently wins: an older
		// A.dwg and a newer A.pdf both map to "A", and A.pdf is kept.
		_documentsByProduct[productMajorPart] = ReadRecentDocuments( file).Select( x => new { BaseName = Path.GetFileNameWithoutExtension( x.Name), Document = x }).GroupBy(x => x.BaseName).Select(x => x.OrderByDescending(x => x.Document.LastOpened).First()).ToDictionary(x => x.BaseName, x => x.Document);
		_lastReadTimeByProduct[productMajorPart] = file.LastWriteTimeUtc;
	}

	private DocumentEntry[] ReadRecentDocuments( FileInfo file)
	{
		try
		{
			using var fileStream = file.OpenRead();
			using var reader = new BinaryReader(fileStream, Encoding.UTF8);
			return DocumentReader.ReadDocuments(reader);
		}
		catch (Exception exception)
		{
			ApplicationLog.WriteError($"Failed to read recent documents list from {file.FullName}", exception);
			// An unreadable file yields an empty list that is still cached with its write time, so
			// it is not read again until the file changes.
			return new DocumentEntry[0];
		}
	}

	private DocumentInfo CreateDocumentInfo(DocumentEntry document)
	{
		return new DocumentInfo
		{
			DocumentGroupName = document.Name,
			DocumentName = Path.Combine(document.Directory, document.Name),
			DocumentType = "Bluebeam Revu document",
		};
	}

	private string GetRecentFilesFilePath( int productMajorPart)
	{
		// For major version 21 this gives ApplicationData\Bluebeam
		// Software\Revu\21\RecentFiles.v2.bin.
		return Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			$"Bluebeam Software/Revu/{productMajorPart}",
			"RecentFiles.v2.bin");
	}

	private static string? GetNameByRegexp( string pattern, string windowTitle)
	{
		Match match;
		try
		{
			match = Regex.Match(windowTitle, pattern);
		}
		catch (Exception ex)
		{
			// A regex exception is logged and treated as no match.
			ApplicationLog.WriteError(ex);
			return null;
		}

		if (!match.Success && match.Groups.Count < 2)
		{
			return null;
		}

		return match.Groups.Cast<Group>().Skip(1).Select(x => x.ToString().Trim()).FirstOrDefault();
	}
}
