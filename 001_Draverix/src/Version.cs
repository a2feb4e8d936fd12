/// <summary>
/// Stores the version number of the extension framework.
/// </summary>
internal static class Version
	{
	/// <summary>
    /// The major version number.
    /// </summary>
    public const int Maj=1;

    /// <summary>
    /// The minor version number.
    /// </summary>
    public const int Min=0;

    /// <summary>
    /// The build number.
    /// </summary>
    public const int Build=18;

    /// <summary>
    /// The revision number.
    /// </summary>
    public const int Rev=0;

    /// <summary>
    /// Returns the version number as string.
    /// </summary>
    public const string String="1.0.18.0";

    /// <summary>
    /// The copyright notice.
    /// </summary>
    public const string Copyright="Copyright (c) 2022 Example Author";
	}
