namespace NiPIXBridge {
  internal class Program {
    /// <summary>
    /// Returns 1 when the output file exists after conversion and 0 otherwise, including for wrong
    /// arguments, a missing input or any exception, which is swallowed.
    /// </summary>
    private static int Main(string[] args) {
      if (args.Length == 2) {
        string inputPath = args[0];
        string outputPath = args[1];
        if (!string.IsNullOrEmpty(inputPath) && !string.IsNullOrEmpty(outputPath) && System.IO.File.Exists(inputPath)) {
          try {
            NiXPSObjects.NOLibrary.Initialize("YOUR-LICENSE-KEY");
            NiXPSObjects.NOPackage package = NiXPSObjects.NOPackage.readPackageFromFile(inputPath);
            // Only the first document of the package is used: SVG export takes just its first
            // page, PDF export takes the whole document.
            NiXPSObjects.NODocument document = package.getDocument(0U);
            NiXPSObjects.NOPage page = document.getPage(0U);
            // Extensions are matched case-insensitively; any other extension writes nothing, so
            // the method returns 0.
            if (outputPath.EndsWith(".svg", System.StringComparison.OrdinalIgnoreCase))
              page.exportToSVG(outputPath);
            if (outputPath.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase)) {
              NiXPSObjects.NOProgressReporter progressReporter = new NiXPSObjects.NOProgressReporter();
              document.exportToPDF(outputPath, progressReporter);
            }
            NiXPSObjects.NOPackage.destroyPackage(ref package);
            // The input file is deleted after any export attempt that did not throw, whether or
            // not output was produced.
            if (System.IO.File.Exists(inputPath))
              System.IO.File.Delete(inputPath);
            // Success is judged only by whether the output path exists at this point.
            if (System.IO.File.Exists(outputPath))
              return 1;
          } catch (System.Exception) {
          }
        }
      }
      return 0;
    }
  }
}
