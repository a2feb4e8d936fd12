using System;

/// <summary>
/// Version numbers as constants. String repeats Maj.Min.Build.Rev.
/// </summary>
static class Version
{
    public const int Maj = 1;
    public const int Min = 1;
    public const int Build = 0;
    public const int Rev = 0;
    public const string String = "1.1.0.0";
    public const string Copyright = "Copyright (c) 2019 Jane Example";
}
