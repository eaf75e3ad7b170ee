namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A node of a <see cref="LinkedList{T}"/>.
	/// </summary>
	/// <typeparam name="T">The item type.</typeparam>
	public class LinkedListNode<T> where T : class
	{
		/// <summary>
		/// Gets the value held by this node.
		/// </summary>
		public T Value { get; private set; }

		/// <summary>
		/// Gets or sets the previous node, or null at the start of the list.
		/// </summary>
		public LinkedListNode<T> Previous { get; set; }

		/// <summary>
		/// Gets or sets the next node, or null at the end of the list.
		/// </summary>
		public LinkedListNode<T> Next { get; set; }

		/// <summary>
		/// Value can't change after construction; Previous and Next stay null until set.
		/// </summary>
		public LinkedListNode(T value)
		{
			Value = value;
		}
	}
}
