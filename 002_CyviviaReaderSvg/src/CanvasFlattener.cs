using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Flattens nested Canvas trees and pushes container transforms down onto the elements that remain.
/// </summary>
internal static class CanvasFlattener
{
    #region RenderViewbox
    /// <summary>
    /// Removes nested Canvas objects inside the Viewbox and moves their children directly onto the Viewbox child Canvas.
    /// Only Canvas objects that define a clip are preserved.
    /// </summary>
    /// <param name="viewbox">Viewbox with the content</param>
    /// <param name="frozenResourcesDict"></param>
    public static void FlattenViewboxPreservingClips(Viewbox viewbox, System.Collections.Generic.Dictionary<string, object> frozenResourcesDict)
    {
        RenderViewbox(viewbox, true, frozenResourcesDict);
    }

    /// <summary>
    /// Removes nested Canvas objects inside the Viewbox and moves their children directly onto the Viewbox child Canvas.
    /// Canvas objects that define a clip or that do not contain exactly one child Canvas are preserved.
    /// </summary>
    /// <param name="viewbox">Viewbox with the content</param>
    /// <param name="frozenResourcesDict"></param>
    public static void FlattenViewboxDiscardingClips(Viewbox viewbox, System.Collections.Generic.Dictionary<string, object> frozenResourcesDict)
    {
        RenderViewbox(viewbox, false, frozenResourcesDict);
    }


    /// <summary>
    /// When noScaleUp is true, every Canvas without a clip is dissolved. When it is false, a Canvas
    /// is also kept unless its only child is a Canvas. Only the first child of the Viewbox Canvas
    /// is processed, and nothing changes if it is not a Canvas.
    /// </summary>
    private static void RenderViewbox(Viewbox viewbox, bool noScaleUp, System.Collections.Generic.Dictionary<string, object> frozenResourcesDict)
    {
        var viewboxChild = viewbox.Child as Canvas;
        if (viewboxChild == null || viewboxChild.Children.Count == 0)
            return;

        var newContentCanvas = viewboxChild.Children[0] as Canvas;
        if (newContentCanvas == null)
            return;

        // Compute the combined matrix from posibble Canvas.Left and Canvas.Top property
        var parentTranslateX = Canvas.GetLeft(newContentCanvas);
        // Canvas.GetLeft and GetTop return NaN when the property is unset, so NaN counts as 0.
        if (double.IsNaN(parentTranslateX))
            parentTranslateX = 0;

        var parentTranslateY = Canvas.GetTop(newContentCanvas);
        if (double.IsNaN(parentTranslateY))
            parentTranslateY = 0;
        
        
        Matrix parentMatrix;
		if (newContentCanvas.RenderTransform != null && !newContentCanvas.RenderTransform.Value.IsIdentity)
			parentMatrix = newContentCanvas.RenderTransform.Value;
		else
			parentMatrix = Matrix.Identity;


        // Left and Top shift the element after its RenderTransform, so they are added to the
        // offset unscaled. For example, scale 2 with Left 10 gives OffsetX 10.
        if (parentTranslateX != 0 || parentTranslateY != 0) // Canvas.Left and Canvas.Top is set
        {
            parentMatrix.OffsetX += parentTranslateX;
            parentMatrix.OffsetY += parentTranslateY;
        }


        // Content is appended to the Viewbox Canvas itself. newContentCanvas stays at index 0,
        // emptied.
        RenderViewbox(newContentCanvas, viewboxChild, parentMatrix, noScaleUp, Visibility.Visible, frozenResourcesDict);
    }

    /// <summary>
    /// Moves the descendants of oldContainer into newContainer, composing their transforms with
    /// parentMatrix. When both are the same Canvas, a kept Canvas is flattened in place.
    /// </summary>
    private static void RenderViewbox(Canvas oldContainer, Canvas newContainer, Matrix parentMatrix, bool noScaleUp, Visibility parentVisibility, System.Collections.Generic.Dictionary<string, object> frozenResourcesDict)
    {
        if (oldContainer.Children.Count == 0)
            return;

        // We take a copy of all children because we need to add all items from Panel to newContainer
        foreach (var childAsUiElement in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<UIElement>(oldContainer.Children)))
        {
            // Translate
            double oldLeft = Canvas.GetLeft(childAsUiElement);
            if (double.IsNaN(oldLeft))
                oldLeft = 0;

            double oldTop = Canvas.GetTop(childAsUiElement);
            if (double.IsNaN(oldTop))
                oldTop = 0;


            // Transform
            Matrix matrix;
            // The child's own transform applies first, then the accumulated parent matrix.
            if (childAsUiElement.RenderTransform != null && !childAsUiElement.RenderTransform.Value.IsIdentity)
                matrix = childAsUiElement.RenderTransform.Value * parentMatrix;
            else
                matrix = parentMatrix;

            var oldCanvas = childAsUiElement as Canvas;
            bool createCanvasClone = false;

            if (oldCanvas != null)
            {
                if (oldCanvas.ClipToBounds || oldCanvas.Clip != null) // There is a clip
                    createCanvasClone = true;
                else
                {
                    if (!noScaleUp)
                    {
                        if (oldCanvas.Children.Count != 1 || oldCanvas.Children.Count != 1 || !(oldCanvas.Children[0] is Canvas))
                            createCanvasClone = true; // IF there is more that one child and they are not Canvas in Canvas then also copy to the new Canvas
                    }
                }
            }

            if (oldCanvas != null && !createCanvasClone)
            {
                // The Left and Top of a dissolved Canvas are in parent coordinates, so they pass
                // through the linear part of parentMatrix into the offset. For example, parent
                // scale 2 with Left 5 adds 10.
                if (oldLeft != 0 || oldTop != 0)
                {
                    var addLeft = oldLeft * parentMatrix.M11 + oldTop * parentMatrix.M21;
                    matrix.OffsetX += addLeft;
                    childAsUiElement.ClearValue(Canvas.LeftProperty);
                }

                if (oldLeft != 0 || oldTop != 0)
                {
                    var addTop = oldLeft * parentMatrix.M12 + oldTop * parentMatrix.M22;
                    matrix.OffsetY += addTop;
                    childAsUiElement.ClearValue(Canvas.TopProperty);
                }


                Visibility childVisibility;
                // Visibility values are Visible 0, Hidden 1 and Collapsed 2. The larger value
                // wins, so a hidden ancestor keeps moved descendants hidden.
                if ((byte)parentVisibility < (byte)oldCanvas.Visibility)
                    childVisibility = oldCanvas.Visibility;
                else
                    childVisibility = parentVisibility;

                RenderViewbox(oldCanvas, newContainer, matrix, noScaleUp, childVisibility, frozenResourcesDict);

                // Only the transform, position and visibility of a dissolved Canvas carry over to
                // its moved children.
                oldContainer.Children.Remove(oldCanvas);
            }
            else
            {
                if (matrix.IsIdentity)
                {
                    childAsUiElement.RenderTransform = null;
                }
                else
                {
                    childAsUiElement.RenderTransform = new MatrixTransform(matrix);


                    // Left and Top are scaled by the linear part of parentMatrix. For example,
                    // parent scale 2 turns Left 5 into 10.
                    var newLeft = oldLeft * parentMatrix.M11 + oldTop * parentMatrix.M21;
                    var newTop = oldLeft * parentMatrix.M12 + oldTop * parentMatrix.M22;

                    if (oldLeft != newLeft)
                        Canvas.SetLeft(childAsUiElement, newLeft);

                    if (oldTop != newTop)
                        Canvas.SetTop(childAsUiElement, newTop);
                }

                // Visibility is only raised toward Hidden or Collapsed, never lowered.
                if ((byte)parentVisibility > (byte) childAsUiElement.Visibility)
                    childAsUiElement.Visibility = parentVisibility;

                // A UIElement can have only one visual parent, so it must leave oldContainer
                // before being added. When both containers are the same, this moves the element to
                // the end.
                oldContainer.Children.Remove(childAsUiElement);

                // It moves transformed elements directly onto final Canvas
                newContainer.Children.Add(childAsUiElement);


                // The preserved Canvas is flattened in place
                if (oldCanvas != null && createCanvasClone)
                {
                    Visibility childVisibility;
                    if ((byte)parentVisibility < (byte)oldCanvas.Visibility)
                        childVisibility = oldCanvas.Visibility;
                    else
                        childVisibility = parentVisibility;

                    // This Canvas already carries the accumulated matrix, so its own children are
                    // flattened with identity.
                    RenderViewbox(oldCanvas, oldCanvas, Matrix.Identity, noScaleUp, childVisibility, frozenResourcesDict);
                }
            }
        }
    }
    #endregion
    
    #region ScaleUp
    /// <summary>
    /// Applies the transforms defined on the container to its children
    /// </summary>
    /// <param name="container"></param>
    public static void NormalizeCanvasTransforms(Canvas container)
    {
        ScaleUp(container, null);
    }

    /// <summary>
    /// parentTransformToScale is the transform inherited from ancestors that still has to be
    /// applied to this container's children. It is null at the top level.
    /// </summary>
    private static void ScaleUp(Canvas container, Transform parentTransformToScale)
    {
        // Everything is a little more complicated because we can have nested Canvas children

        var containerTransform = container.RenderTransform;
        if (containerTransform != null)
        {
            if (containerTransform.Value.IsIdentity)
                containerTransform = null;
            else
            {
                // A transform that is not axis-aligned, over children that are not simple, stays
                // on the container, combined with any inherited transform. Nothing is then passed
                // down.
                if (!TransformHelper.IsAxisAligned(containerTransform) && !TransformHelper.AreChildrenSimple(container, false))
                {
                    // Combine containerTransform with parentTransform
                    if (parentTransformToScale != null)
                    {
                        container.RenderTransform = new MatrixTransform(containerTransform.Value * parentTransformToScale.Value);
                    }

                    parentTransformToScale = null;
                    containerTransform = null;
                }
            }
        }

        // In this case we need to passdown the container transform to the children and remove the transform from the container
        if (containerTransform != null)
            container.RenderTransform = null;

        // The container transform applies first, then the inherited one.
        if (parentTransformToScale != null)
        {
            if (containerTransform != null)
            {
                // Child transform first, then combine with parent transform
                containerTransform = new MatrixTransform(containerTransform.Value * parentTransformToScale.Value);
            }
            else
            {
                containerTransform = parentTransformToScale;
            }
        }

        // Also scale Clip with the transform that is passed down to the children
        if (container.Clip != null && containerTransform != null)
            container.Clip = GeometryTransformer.TransformGeometry(containerTransform, container.Clip);


        // We take a copy of all children because children can be replaced in the container
        foreach (var childAsUiElement in System.Linq.Enumerable.ToList(System.Linq.Enumerable.OfType<UIElement>(container.Children)))
        {
            Matrix childMatrix;
            if (containerTransform != null)
                childMatrix = containerTransform.Value;
            else
                childMatrix = Matrix.Identity;


            var childTransform = childAsUiElement.RenderTransform;
            if (childTransform != null)
            {
                // The child transform applies first, then the transform passed down from the
                // container.
                if (!childTransform.Value.IsIdentity)
                    childMatrix = childTransform.Value * childMatrix;
            }
        

            // Translate
            double childLeft = Canvas.GetLeft(childAsUiElement);
            double childTop = Canvas.GetTop(childAsUiElement);

            // Unset positions are NaN, and a position only counts when it is non-zero.
            if ((!double.IsNaN(childLeft) && childLeft != 0) || (!double.IsNaN(childTop) && childTop != 0)) // Canvas.Left or Canvas.Top is set
            {
                if (double.IsNaN(childLeft))
                    childLeft = 0;

                if (double.IsNaN(childTop))
                    childTop = 0;

                // Transform the childTop and childLeft
                if (containerTransform != null && !containerTransform.Value.IsIdentity)
                {
                    // Only the linear part is applied to the position, because the container
                    // offset is already in childMatrix. For example, scale 2 with offset (3,0) and
                    // Left 5 maps to 13, which minus 3 gives 10.
                    var point = new Point(childLeft, childTop);
                    point = containerTransform.Transform(point);

                    childLeft = point.X - containerTransform.Value.OffsetX;
                    childTop  = point.Y - containerTransform.Value.OffsetY;
                }

                childMatrix = new Matrix(childMatrix.M11, childMatrix.M12, childMatrix.M21, childMatrix.M22,
                                         childLeft + childMatrix.OffsetX,
                                         childTop  + childMatrix.OffsetY);
            }


            if (!childMatrix.IsIdentity)
            {
                childTransform = new MatrixTransform(childMatrix);

                // The combined matrix is written as RenderTransform only for elements that are not
                // axis-aligned, not simple shapes and not Canvas. Left and Top are cleared because
                // the matrix now holds the position.
                bool hasWrongValue = TransformHelper.IsAxisAligned(childTransform);

                bool containsScale = TransformHelper.IsSimpleShape(childAsUiElement);

                if (!hasWrongValue && !containsScale && !(childAsUiElement is Canvas))
                {
                    childAsUiElement.ClearValue(Canvas.LeftProperty);
                    childAsUiElement.ClearValue(Canvas.TopProperty);

                    childAsUiElement.RenderTransform = childTransform;
                }

                UIElement newChild;

                var shape = childAsUiElement as System.Windows.Shapes.Shape;
                // Shapes, TextBlocks and Images are replaced by copies with the transform baked
                // in, so their own transform and position are cleared.
                if (shape != null)
                {
                    var shapeCopier = new ShapeCopier(shape);
                    shape.RenderTransform = null; // Simply erase the transform

                    childAsUiElement.ClearValue(Canvas.LeftProperty);
                    childAsUiElement.ClearValue(Canvas.TopProperty);

                    newChild = shapeCopier.CreateCopy(childTransform);
                }
                else if (childAsUiElement is Canvas)
                {
                    // For a Canvas the whole transform, position included, is passed down to its
                    // children.
                    childAsUiElement.ClearValue(Canvas.LeftProperty);
                    childAsUiElement.ClearValue(Canvas.TopProperty);
                    childAsUiElement.RenderTransform = null; // The transform is passed on to the children

                    ScaleUp((Canvas)childAsUiElement, childTransform);

                    newChild = null;
                }
                else if (childAsUiElement is TextBlock)
                {
                    // Only a uniform scale without rotation or skew is baked into a TextBlock
                    // copy. Otherwise the matrix stays as RenderTransform and the element is kept.
                    if (childMatrix.M11 != childMatrix.M22 || childMatrix.M12 != 0 || childMatrix.M21 != 0) // it is not simple
                    {
                        if (childAsUiElement.RenderTransform != null && childAsUiElement.RenderTransform.Value != childMatrix)
                        {
                            childAsUiElement.ClearValue(Canvas.LeftProperty);
                            childAsUiElement.ClearValue(Canvas.TopProperty);
                            childAsUiElement.RenderTransform = new MatrixTransform(childMatrix);
                        }

                        continue;
                    }

                    var textBlockCopier = new TextBlockCopier((TextBlock) childAsUiElement);
                    childAsUiElement.RenderTransform = null;        // Transform the font size and positions instead
                    childAsUiElement.ClearValue(Canvas.LeftProperty);
                    childAsUiElement.ClearValue(Canvas.TopProperty);

                    newChild = textBlockCopier.CreateCopy(childTransform);
                }
                else if (childAsUiElement is Image)
				{
					var imageCopier = new ImageCopier((Image)childAsUiElement);
					childAsUiElement.RenderTransform = null;        // Transform the size and positions instead
					childAsUiElement.ClearValue(Canvas.LeftProperty);
					childAsUiElement.ClearValue(Canvas.TopProperty);

					newChild = imageCopier.CreateCopy(childTransform);
				}
                else
                {
                    newChild = null;
                }


                if (newChild != null && newChild != childAsUiElement)
                {
                    // Inserting at the same index keeps the z-order among siblings.
                    var childIndex = container.Children.IndexOf(childAsUiElement);

                    container.Children.RemoveAt(childIndex);
                    container.Children.Insert(childIndex, newChild); // We just remove the old one and insert the new instead
                }
            }
            else if (childAsUiElement is Canvas)
            {
                // The Canvas is still visited so that its nested children are processed.
                ScaleUp((Canvas) childAsUiElement, containerTransform);
            }
        }
    }
    #endregion
}
