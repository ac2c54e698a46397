using System.Text.RegularExpressions;
using System.Windows.Media;

/// <summary>
/// The transforms of SVG elements.
/// </summary>
internal partial class TransformHelper
{
    private static readonly Regex TransformFunction = new Regex(@"(matrix|translate|scale|rotate|skewX|skewY)\s*\(([^)]*)\)");

    /// <summary>
    /// The transform attribute of the element, or null when it has none.
    /// </summary>
    public static Transform GetTransform(ITransformable transformable)
    {
        var element = transformable as SvgElement;
        if (element == null)
            return null;

        string transform = element.GetAttribute("transform");
        if (transform.Trim().Length == 0)
            return null;

        return new MatrixTransform(ParseTransformList(transform));
    }

    /// <summary>
    /// The transform attribute of the use element (identity when it has none).
    /// </summary>
    public static MatrixTransform GetUseTransform(SvgUse svgUse)
    {
        return new MatrixTransform(ParseTransformList(svgUse.GetAttribute("transform")));
    }

    /// <summary>
    /// The matrix of an SVG transform list: matrix, translate, scale, rotate, skewX and skewY, applied right to left.
    /// </summary>
    public static Matrix ParseTransformList(string text)
    {
        Matrix result = Matrix.Identity;

        foreach (Match match in TransformFunction.Matches(text ?? ""))
        {
            var numbers = new SvgNumberList(match.Groups[2].Value);
            var values = new double[numbers.NumberOfItems];
            for (uint i = 0; i < numbers.NumberOfItems; i++)
                values[i] = numbers.GetItem(i).Value;

            Matrix function = Matrix.Identity;
            switch (match.Groups[1].Value)
            {
                case "matrix":
                    if (values.Length == 6)
                        function = new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]);
                    break;
                case "translate":
                    if (values.Length > 0)
                        function.Translate(values[0], values.Length > 1 ? values[1] : 0);
                    break;
                case "scale":
                    if (values.Length > 0)
                        function.Scale(values[0], values.Length > 1 ? values[1] : values[0]);
                    break;
                case "rotate":
                    if (values.Length >= 3)
                        function.RotateAt(values[0], values[1], values[2]);
                    else if (values.Length > 0)
                        function.Rotate(values[0]);
                    break;
                case "skewX":
                    if (values.Length > 0)
                        function.Skew(values[0], 0);
                    break;
                case "skewY":
                    if (values.Length > 0)
                        function.Skew(0, values[0]);
                    break;
            }

            // "A B" applies B first: the earlier function is multiplied on the right.
            result = function * result;
        }

        return result;
    }
}
