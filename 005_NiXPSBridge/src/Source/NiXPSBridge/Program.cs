namespace NiPIXBridge {
  internal class Program {
    private static int Main(string[] args) {
      if (args.Length == 2) {
        string path1 = args[0];
        string path2 = args[1];
        if (!string.IsNullOrEmpty(path1) && !string.IsNullOrEmpty(path2) && System.IO.File.Exists(path1)) {
          try {
            NiXPSObjects.NOLibrary.Initialize("YOUR-LICENSE-KEY");
            NiXPSObjects.NOPackage package = NiXPSObjects.NOPackage.readPackageFromFile(path1);
            NiXPSObjects.NODocument document = package.getDocument(0U);
            NiXPSObjects.NOPage noPage = document.getPage(0U);
            if (path2.EndsWith(".svg", System.StringComparison.OrdinalIgnoreCase))
              noPage.exportToSVG(path2);
            if (path2.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase)) {
              NiXPSObjects.NOProgressReporter noProgressReporter = new NiXPSObjects.NOProgressReporter();
              document.exportToPDF(path2, noProgressReporter);
            }
            NiXPSObjects.NOPackage.destroyPackage(ref package);
            if (System.IO.File.Exists(path1))
              System.IO.File.Delete(path1);
            if (System.IO.File.Exists(path2))
              return 1;
          } catch (System.Exception) {
          }
        }
      }
      return 0;
    }
  }
}
