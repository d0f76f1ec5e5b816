// A stand-in assembly attribute for AcDbMgd: AcCoreMgd's document manager opens the in-memory drawings saved here.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("AcCoreMgd")]
