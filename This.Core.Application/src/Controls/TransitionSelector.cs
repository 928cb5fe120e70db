/*
 * Base transition lookup that returns null; subclasses override GetTransition.
 */
namespace This.Controls
{
    public class TransitionSelector
    {
        public virtual string GetTransition(object oldContent, object newContent)
        {
            return null;
        }
    }
}
