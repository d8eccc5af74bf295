/// <summary>
/// An immutable record of one recently opened document, with every field readonly so a value set at
/// construction never changes. The constructor's path argument becomes Directory and fileName
/// becomes Name. Nothing here checks any argument, so null strings are stored and returned as
/// given.
/// </summary>
internal class DocumentEntry
{
	private readonly string _directory;
	private readonly string _name;
	private readonly DateTime _lastOpened;
	private readonly int _fileSize;
	private readonly string _fileType;
	private readonly string _lastPage;

	public string Directory
	{
		get
		{
			return _directory;
		}
	}

	public string Name
	{
		get
		{
			return _name;
		}
	}

	public DateTime LastOpened
	{
		get
		{
			return _lastOpened;
		}
	}

	public int FileSize
	{
		get
		{
			return _fileSize;
		}
	}

	public string FileType
	{
		get
		{
			return _fileType;
		}
	}

	public string LastPage
	{
		get
		{
			return _lastPage;
		}
	}

	public DocumentEntry(string path, string fileName, DateTime lastOpened, int fileSize, string fileType, string lastPage)
	{
		_directory = path;
		_name = fileName;
		_lastOpened = lastOpened;
		_fileSize = fileSize;
		_lastPage = lastPage;
		_fileType = fileType;
	}
}
