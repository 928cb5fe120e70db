/*
 * Variant of SketchControl whose Source must be set explicitly: it ignores DataContext, offers
 * every public property even without SketchPropertyAttribute, and leaves Header untouched.
 */
using System.Windows;
using System.Windows.Controls;
using This.Behaviors;
using This.Internal;
using This.Regions;
using This.Prototyping;
using This.ViewModels;
using Microsoft.Xaml.Behaviors;

namespace This.Prototyping
{
    public class SketchControlComplex :
        SketchControl
    {
        public SketchControlComplex()
        {
            ShouldGenerateForDataContext = false;
            ShouldGenerateLocalProperties = true;
            ShouldGenerateHeader = false;
        }
    }
}
