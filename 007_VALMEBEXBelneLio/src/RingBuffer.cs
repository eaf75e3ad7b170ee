using System;

namespace VALMEBEX.BelneLio {

    /// <summary>
    /// A fixed-size FIFO in which enqueuing into a full buffer drops the oldest item. Every public
    /// member takes the same lock. capacity must be greater than zero because every index is taken
    /// modulo it.
    /// </summary>
    internal class RingBuffer<T> {
		/// <summary>
		/// Initialises a new instance of the RingBuffer class.
		/// </summary>
		/// <param name="capacity">The maximum number of items the buffer can hold.</param>
		/// <param name="bufferFactory">A delegate to create and return a new buffer of type T.</param>
		public RingBuffer(int capacity, Function1<int, T[]> bufferFactory) {
			// capacity itself is not checked. Only the factory is required.
			if (bufferFactory == null) {
				throw new Exception("Buffer Factory cannot be null.");
			}
			_capacity = capacity;
			_bufferFactory = bufferFactory;
			// The backing array comes from the factory once and is never replaced, so capacity
			// never changes.
			_buffer = bufferFactory(capacity);
		}

		/// <summary>
		/// Gets a value indicating whether the buffer is full.
		/// </summary>
		/// <returns>True if the buffer is full otherwise, false.</returns>
		public bool IsFull {
			get {
				lock (_syncLock) {
					return _size == _capacity;
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the buffer is empty.
		/// </summary>
		/// <returns>True if the buffer is empty otherwise, false.</returns>
		public bool IsEmpty {
			get {
				lock (_syncLock) {
					return _size == 0;
				}
			}
		}

		/// <summary>
		/// Puts an item at the End of the buffer.
		/// </summary>
		/// <param name="item">The item to put at the end of the buffer.</param>
		public void Enqueue(T item) {
			lock (_syncLock) {
				// IsFull takes _syncLock again. C# locks are re-entrant, so this does not
				// deadlock.
				if (IsFull) {
					// Overwrite head if buffer is full
					_head = (_head + 1) % _capacity;
				} else {
					_size++; // Increment size only if not full
				}

				_buffer[_tail] = item;
				_tail = (_tail + 1) % _capacity; // Wrap around at capacity
			}
		}

		/// <summary>
		/// Dequeues and returns the item at the beginning of the buffer.
		/// </summary>
		/// <returns>The item that was at the beginning of the buffer.</returns>
		/// <exception cref="Exception">Thrown when the buffer is empty.</exception>
		public T Dequeue() {
			lock (_syncLock) {
				if (IsEmpty) {
					throw new Exception("Ring buffer is empty");
				}
				
				T item = _buffer[_head];

				_head = (_head + 1) % _capacity; // Wrap around at capacity
				_size--;

				return item;
			}
		}

		/// <summary>
		/// Returns the item at the beginning of the buffer without dequeuing it.
		/// </summary>
		/// <returns>The item that is at the beginning of the buffer.</returns>
		/// <exception cref="Exception">Thrown when the buffer is empty.</exception>
		public T Peek() {
			lock (_syncLock) {
				if (IsEmpty) {
					throw new Exception("Ring buffer is empty");
				}

				return _buffer[_head];
			}
		}

		/// <summary>
		/// Copies the items in the buffer to a new array.
		/// </summary>
		/// <returns>A buffer array with the buffer contents</returns>
		public T[] ToArray() {
			lock (_syncLock) {
				// The factory is reused to make an array of exactly _size items, oldest first. An
				// empty buffer gives a zero-length array.
				T[] buffer = _bufferFactory(_size);
				for (int i = 0; i < _size; i++) {
					buffer[i] = _buffer[(_head + i) % _capacity];
				}
				return buffer;
			}
		}
		readonly object _syncLock = new object();
		readonly T[] _buffer;
		readonly Function1<int, T[]> _bufferFactory;
		int _head;
		int _tail;
		int _size = 0;
		readonly int _capacity;
	}
}
