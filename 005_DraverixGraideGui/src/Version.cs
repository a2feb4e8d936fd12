/// <summary>
/// String must equal Maj, Min, Build and Rev joined by dots.
/// </summary>
internal static class Version
{
  public const int Maj = 1;
  public const int Min = 0;
  public const int Build = 2;
  public const int Rev = 0;
  
  public const string String = "1.0.2.0";

  public const string Copyright = "Copyright (c) 2015 Jane Example";
}
