namespace HiNC_2025_win_desktop.Common;

/// <summary>
/// Hands on the absolute path of the file an object was loaded from or saved to.
/// </summary>
public delegate void SetFileDelegate(string absFilePath);
