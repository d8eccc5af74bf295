internal class DocumentEntry
{
	private readonly string _directory;
	private readonly string _name;
	private readonly DateTime _modified;
	private readonly int _index;
	private readonly string _title;
	private readonly string _kind;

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

	public DateTime Modified
	{
		get
		{
			return _modified;
		}
	}

	public int Index
	{
		get
		{
			return _index;
		}
	}

	public string Title
	{
		get
		{
			return _title;
		}
	}

	public string Kind
	{
		get
		{
			return _kind;
		}
	}

	public DocumentEntry(string path, string fileName, DateTime lastOpened, int fileSize, string fileType, string lastPage)
	{
		_directory = path;
		_name = fileName;
		_modified = lastOpened;
		_index = fileSize;
		_kind = lastPage;
		_title = fileType;
	}
}
