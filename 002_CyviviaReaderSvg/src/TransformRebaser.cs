using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Class that offers several method that manipulate with transformations.
/// </summary>
internal class TransformRebaser
{
    /// <summary>
    /// Holds the result of the last Rebase or Multiply on this instance. The static helpers use a
    /// fresh instance per call.
    /// </summary>
    private Transform _transformation;
    private Transform _transformationResult;

    #region Constructor
    /// <summary>
    /// Constructor for TransformRebaser
    /// </summary>
    /// <param name="transform">Main transform that will be updated</param>
    public TransformRebaser(Transform transform)
    {
        _transformation = transform;
    }
    #endregion

    #region RebaseTransform, MultiplyTransform
    /// <summary>
    /// Transforms a transform with a common transform.
    /// For example, is there is a scale transform center and a general transformation that should move the center to the new location,
    /// this is done with this method.
    /// </summary>
    /// <param name="transform">Transform that will be transformed</param>
    /// <param name="commonTransform">Common transform</param>
    /// <returns>Object that describes transformation of a transform with a common transform.</returns>
    public static Transform RebaseTransform(Transform transform, Transform commonTransform)
    {
        TransformRebaser tu = new TransformRebaser(transform);
        return tu.Rebase(commonTransform);
    }

    public static Transform MultiplyTransform(Transform transform, Transform commonTransform)
    {
        TransformRebaser tu = new TransformRebaser(transform);
        return tu.Multiply(commonTransform);
    }

    /// <summary>
    /// Transforms a transform with common transform
    /// </summary>
    /// <param name="commonTransform">Common transformation</param>
    /// <returns>transformed transform</returns>
    public Transform Rebase(Transform commonTransform)
    {
        // Children are processed in their original order into a new group, so the source group is
        // not modified.
        if (_transformation is TransformGroup)
        {
            TransformGroup groupTransform = (TransformGroup)_transformation;
            TransformGroup newTransformGroupTransform = new TransformGroup();
            foreach (Transform childTransform in groupTransform.Children)
            {
                newTransformGroupTransform.Children.Add(RebaseTransform(childTransform, commonTransform));
            }
            _transformationResult = newTransformGroupTransform;
        }
        else
        {
            // Rebase maps only centers and offsets through commonTransform. Scale factors, angles
            // and matrix linear parts are kept unchanged.
            if (_transformation is ScaleTransform)
            {
                ScaleTransform scaleTransform = (ScaleTransform)_transformation;

                // If center is set (not 0) transform it (the 0 is just optimization because matrix multiplication is not needed)
                if (!double.IsNaN(scaleTransform.CenterX) && !double.IsNaN(scaleTransform.CenterY) && (scaleTransform.CenterX != 0 || scaleTransform.CenterY != 0))
                {
                    ScaleTransform newScaleTransform = new ScaleTransform(scaleTransform.ScaleX, scaleTransform.ScaleY);

                    Point origCenter = new Point(scaleTransform.CenterX, scaleTransform.CenterY);
                    Point newCenter = commonTransform.Transform(origCenter); // This transform the new center
                    newScaleTransform.CenterX = newCenter.X;
                    newScaleTransform.CenterY = newCenter.Y;

                    _transformationResult = newScaleTransform;
                }
                else
                {
                    // Returns the same instance, not a copy, so the result is shared with the
                    // source.
                    _transformationResult = scaleTransform;
                }
            }
            else if (_transformation is TranslateTransform)
            {
                // For TranslateTransform transform the new center - the original center has no meaning
                TranslateTransform translateTransform = (TranslateTransform)_transformation;

                // The translation vector is mapped like a point, so commonTransform's own offset
                // is added too. X = 5 through Translate(10,0) becomes 15.
                Point origCenter = new Point(translateTransform.X, translateTransform.Y);
                Point newCenter = commonTransform.Transform(origCenter); // This transforms the offset
                TranslateTransform newScaleTransform = new TranslateTransform();
                newScaleTransform.X = newCenter.X;
                newScaleTransform.Y = newCenter.Y;

                _transformationResult = newScaleTransform;
            }
            else if (_transformation is RotateTransform)
            {
                RotateTransform rotateTransform = (RotateTransform)_transformation;

                // If center is set (not 0) transform it (the 0 is just optimization because matrix multiplication is not needed)
                if (!double.IsNaN(rotateTransform.CenterX) && !double.IsNaN(rotateTransform.CenterY) && (rotateTransform.CenterX != 0 || rotateTransform.CenterY != 0))
                {
                    RotateTransform newRotateTransform = new RotateTransform();
                    newRotateTransform.Angle = rotateTransform.Angle;

                    Point origCenter = new Point(rotateTransform.CenterX, rotateTransform.CenterY);
                    Point newCenter = commonTransform.Transform(origCenter); // This transform the new center
                    newRotateTransform.CenterX = newCenter.X;
                    newRotateTransform.CenterY = newCenter.Y;

                    _transformationResult = newRotateTransform;
                }
                else
                {
                    // Same instance, not a copy.
                    _transformationResult = rotateTransform;
                }
            }
            else if (_transformation is MatrixTransform)
            {
                // For MatrixTransform transform the new center - the original center has no meaning
                MatrixTransform matrixTransform = (MatrixTransform)_transformation;
                Matrix matrix = matrixTransform.Value;

                // If off set is not set then no need to transform center
                if (matrix.OffsetX != 0 || matrix.OffsetY != 0)
                {
                    // Only the offset is mapped; M11 to M22 are copied unchanged.
                    Point origCenter = new Point(matrix.OffsetX, matrix.OffsetY);
                    Point newCenter = commonTransform.Transform(origCenter); // This transforms the offset

                    MatrixTransform newMatrixTransform = new MatrixTransform(new Matrix(matrix.M11, matrix.M12,
                                                                                        matrix.M21, matrix.M22,
                                                                                        newCenter.X, newCenter.Y)); // Use the new off set

                    _transformationResult = newMatrixTransform;
                }
                else
                {
                    _transformationResult = matrixTransform;
                }
            }
        }

        // Other transform types, such as SkewTransform, set no result, so the static helpers
        // return null for them.
        return _transformationResult;
    }

    /// <summary>
    /// Transforms commonTransform with a transform
    /// </summary>
    /// <param name="commonTransform">Common transformation</param>
    /// <returns>transformed transformation</returns>
    public Transform Multiply(Transform commonTransform)
    {
        // Unlike Rebase, scales are multiplied by the scale part of commonTransform and matrices
        // are composed in full. Rotation angles stay unchanged.
        if (_transformation is TransformGroup)
        {
            TransformGroup groupTransform = (TransformGroup)_transformation;
            TransformGroup newTransformGroupTransform = new TransformGroup();
            foreach (Transform childTransform in groupTransform.Children)
            {
                newTransformGroupTransform.Children.Add(MultiplyTransform(childTransform, commonTransform));
            }
            _transformationResult = newTransformGroupTransform;
        }
        else
        {
            if (_transformation is ScaleTransform)
            {
                ScaleTransform scaleTransform = (ScaleTransform)_transformation;
                // Scale part of the common transform: the first ScaleTransform of a group, or one
                // derived from a matrix.
                ScaleTransform scaleCommonTransform = TransformHelper.GetScaleTransform(commonTransform);
                // Componentwise product. Scale(2,3) with common Scale(4,4) gives (8,12).
                ScaleTransform newScaleTransform = new ScaleTransform(scaleTransform.ScaleX * scaleCommonTransform.ScaleX, scaleTransform.ScaleY * scaleCommonTransform.ScaleY);

                // If center is set (not 0) transform it (the 0 is just optimization because matrix multiplication is not needed)
                if (!double.IsNaN(scaleTransform.CenterX) && !double.IsNaN(scaleTransform.CenterY) && (scaleTransform.CenterX != 0 || scaleTransform.CenterY != 0))
                {
                    Point origCenter = new Point(scaleTransform.CenterX, scaleTransform.CenterY);
                    Point newCenter = commonTransform.Transform(origCenter); // This transform the new center
                    newScaleTransform.CenterX = newCenter.X;
                    newScaleTransform.CenterY = newCenter.Y;
                }

                _transformationResult = newScaleTransform;
            }
            else if (_transformation is TranslateTransform)
            {
                // For TranslateTransform transform the new center - the original center has no meaning
                TranslateTransform translateTransform = (TranslateTransform)_transformation;

                Point origCenter = new Point(translateTransform.X, translateTransform.Y);
                // Same offset mapping as in Rebase.
                Point newCenter = commonTransform.Transform(origCenter); // This transforms the offset
                TranslateTransform newScaleTransform = new TranslateTransform();
                newScaleTransform.X = newCenter.X;
                newScaleTransform.Y = newCenter.Y;

                _transformationResult = newScaleTransform;
            }
            else if (_transformation is RotateTransform)
            {
                RotateTransform rotateTransform = (RotateTransform)_transformation;
                RotateTransform newRotateTransform = new RotateTransform();
                newRotateTransform.Angle = rotateTransform.Angle;

                // If center is set (not 0) transform it (the 0 is just optimization because matrix multiplication is not needed)
                if (!double.IsNaN(rotateTransform.CenterX) && !double.IsNaN(rotateTransform.CenterY) && (rotateTransform.CenterX != 0 || rotateTransform.CenterY != 0))
                {
                    Point origCenter = new Point(rotateTransform.CenterX, rotateTransform.CenterY);
                    Point newCenter = commonTransform.Transform(origCenter); // This transform the new center
                    newRotateTransform.CenterX = newCenter.X;
                    newRotateTransform.CenterY = newCenter.Y;
                }

                _transformationResult = newRotateTransform;
            }
            else if (_transformation is MatrixTransform)
            {
                // Row-vector order: this transform is applied first, then commonTransform. A
                // matrix scale 2 times Translate(10,0) maps (1,0) to (12,0).
                MatrixTransform newMatrixTransform = new MatrixTransform(((MatrixTransform)_transformation).Value * commonTransform.Value);

                _transformationResult = newMatrixTransform;
            }
        }

        return _transformationResult;
    }
    #endregion
}
