/*
 * A generic tree node that holds a fixed value and a mutable list of children.
 */
namespace TheBrain.Core.Model
{
    public class TreeNode<T>
    {
        public TreeNode(T value)
        {
            Value = value;
        }

        public T Value { get; }
        public List<TreeNode<T>> Children { get; } = new();
    }
}
