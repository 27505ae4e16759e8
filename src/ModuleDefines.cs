/// <summary>
/// Holds the module name as a compile-time string constant.
/// </summary>
internal struct Defines
      {
          public const string ModuleName = "ACCESSORI";
      }
