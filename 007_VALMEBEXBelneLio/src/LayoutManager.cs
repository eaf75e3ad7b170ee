using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
    /// Represents a layout manager.
    /// </summary>
	/// <typeparam name="T">The view type.</typeparam>
	public abstract class LayoutManager<T> : LayoutPreset
    {
        private T LocalView;
        /// <summary>
        /// Maps a remote ID to its views, newest first. All reads and writes go through
        /// RemoteViewsLock. The lock is a Monitor, so it can be taken again on the same thread,
        /// which the nested calls here rely on.
        /// </summary>
        private Dictionary<string, List<T>> RemoteViewsTable = new Dictionary<string, List<T>>();
        private object RemoteViewsLock = new object();

        /// <summary>
        /// While true, AddRemoteViewUI and RemoveRemoteViewUI skip their own Layout call, so a
        /// batch of N views lays out once instead of N times.
        /// </summary>
        private bool InBatch;

        /// <summary>
        /// Gets or sets the layout origin.
        /// </summary>
        /// <value>The layout origin.</value>
        public virtual LayoutOrigin LayoutOrigin { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayoutManager&lt;T&gt;"/> class.
        /// </summary>
        public LayoutManager() : this((LayoutPreset)null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LayoutManager&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="preset">The preset.</param>
        public LayoutManager(LayoutPreset preset)
        {
            // A null preset, including the one from the parameterless constructor, falls back to
            // LayoutPreset.Facetime.
            if (preset == null)
            {
                preset = LayoutPreset.Facetime;
            }

            // The manager is itself a LayoutPreset, so it is passed as the target.
            preset.CopyToPreset(this);
            LayoutOrigin = LayoutOrigin.TopLeft;
        }

		/// <summary>
		/// Adds the view to the parent.
		/// </summary>
		/// <param name="view">The view.</param>
		protected abstract void AddView(T view);

		/// <summary>
		/// Removes the view from the parent.
		/// </summary>
		/// <param name="view">The view.</param>
		protected abstract void RemoveView(T view);

		/// <summary>
		/// Dispatches the specified actions to the main thread.
		/// </summary>
		/// <param name="action">The action.</param>
		/// <param name="arg1">The first argument.</param>
		/// <param name="arg2">The second argument.</param>
		protected abstract void DispatchToMainThread(Action2<object, object> action, object arg1, object arg2);

		/// <summary>
		/// Performs a layout.
		/// </summary>
		public abstract void Layout();

        /// <summary>
        /// Occurs when a layout was performed.
        /// </summary>
        public event Action1<Layout> OnLayout;

        /// <summary>
        /// The get layout method.
        /// </summary>
        /// <param name="layoutWidth">The layout width.</param>
        /// <param name="layoutHeight">The layout height.</param>
        /// <param name="remoteCount">The remote count.</param>
        protected virtual Layout GetLayout(int layoutWidth, int layoutHeight, int remoteCount)
        {
            // local defaults to true, the video sizes to default(Size) and null, and no view IDs
            // are written into the frames.
            return GetLayout(layoutWidth, layoutHeight, true, remoteCount, null, default(Size), null);
        }

        /// <summary>
        /// The get layout method.
        /// </summary>
        /// <param name="layoutWidth">The layout width.</param>
        /// <param name="layoutHeight">The layout height.</param>
        /// <param name="local">If local.</param>
        /// <param name="remoteCount">The remote count.</param>
        protected virtual Layout GetLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount)
        {
            return GetLayout(layoutWidth, layoutHeight, local, remoteCount, null, default(Size), null);
        }

        /// <summary>
        /// The get layout method.
        /// </summary>
        /// <param name="layoutWidth">The layout width.</param>
        /// <param name="layoutHeight">The layout height.</param>
        /// <param name="remoteCount">The remote count.</param>
        /// <param name="remoteViewIds">The remote view ids.</param>
        protected virtual Layout GetLayout(int layoutWidth, int layoutHeight, int remoteCount, string[] remoteViewIds)
        {
            return GetLayout(layoutWidth, layoutHeight, true, remoteCount, remoteViewIds, default(Size), null);
        }

        /// <summary>
        /// The get layout method.
        /// </summary>
        /// <param name="layoutWidth">The layout width.</param>
        /// <param name="layoutHeight">The layout height.</param>
        /// <param name="local">If local.</param>
        /// <param name="remoteCount">The remote count.</param>
        /// <param name="remoteViewIds">The remote view ids.</param>
        protected virtual Layout GetLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, string[] remoteViewIds)
        {
            return GetLayout(layoutWidth, layoutHeight, local, remoteCount, remoteViewIds, default(Size), null);
        }

        /// <summary>
        /// The get layout method.
        /// </summary>
        /// <param name="layoutWidth">The layout width.</param>
        /// <param name="layoutHeight">The layout height.</param>
        /// <param name="local">If local.</param>
        /// <param name="remoteCount">The remote count.</param>
        /// <param name="remoteViewIds">The remote view ids.</param>
        /// <param name="localVideoSize">The local video size.</param>
        /// <param name="remoteVideoSizes">The remote video sizes.</param>
        protected virtual Layout GetLayout(int layoutWidth, int layoutHeight, bool local, int remoteCount, string[] remoteViewIds, Size localVideoSize, Size[] remoteVideoSizes)
        {
            var layout = CalculateLayout(layoutWidth, layoutHeight, local, remoteCount, LayoutOrigin, localVideoSize, remoteVideoSizes);

            if (remoteViewIds != null)
            {
                // Copies IDs by frame index. remoteViewIds must hold at least RemoteFrames.Length
                // entries, and entries past that are ignored.
                for (var i = 0; i < layout.RemoteFrames.Length; i++)
                {
                    layout.RemoteFrames[i].ViewId = remoteViewIds[i];
                }
            }

            // The delegate is copied to a local so a handler removed by another thread between the
            // null check and the call cannot make the call fail.
            var onLayout = OnLayout;

            if (onLayout != null)
            {
                // A handler exception is logged and not rethrown, so the computed layout is still
                // returned.
                try
                {
                    onLayout(layout);
                }
                catch (Exception ex)
                {
                    Unhandled.LogException(ex, "LayoutManager -> OnLayout");
                }
            }

            return layout;
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, or null when the ID is unknown.
        /// </summary>
        protected virtual List<T> DoGetRemoteViews(string id)
        {
            List<T> remoteViews = null;

            lock (RemoteViewsLock)
            {
                if (!RemoteViewsTable.TryGetValue(id, out remoteViews))
                {
                    remoteViews = null;
                }
            }

            return remoteViews;
        }

        protected virtual string[] DoGetRemoteViewsIds()
        {
            var list = new List<string>();

            lock (RemoteViewsLock)
            {
                // Keys are copied under the lock, so the returned array is a snapshot that later
                // adds and removes do not change.
                foreach (var key in RemoteViewsTable.Keys)
                {
                    list.Add(key);
                }
            }

            return list.ToArray();
        }

        protected virtual T DoGetLocalView()
        {
            return LocalView;
        }

		/// <summary>
		/// Gets the local view.
		/// </summary>
		/// <returns>The local view.</returns>
        public T GetLocalView()
        {
            return DoGetLocalView();
        }

		/// <summary>
		/// Sets the local media.
		/// </summary>
		/// <param name="localMedia">The local media.</param>
		/// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool SetLocalMedia(IViewableMedia<T> localMedia)
        {
            if (localMedia == null)
            {
                return false;
            }

            return SetLocalView(localMedia.View);
        }

		/// <summary>
		/// Sets the local view.
		/// </summary>
		/// <param name="view">The view.</param>
		/// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool SetLocalView(T view)
        {
            if (view == null)
            {
                Log.Warn("Could not set local view. The view cannot be null.");
                return false;
            }

            if (view != null)
            {
                try
                {
                    // The change happens later on the main thread. True means it was dispatched,
                    // and a failed dispatch is logged while true is still returned.
                    DispatchToMainThread(SetLocalViewUI, view, null);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not set local view.", ex);
                }
            }

            return true;
        }

        /// <summary>
        /// Unsets the local view.
        /// </summary>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool UnsetLocalView()
        {
            var view = GetLocalView();

            if (view == null)
            {
                Log.Warn("Could not unset local view. A view does not exist.");
                return false;
            }

            try
            {
                DispatchToMainThread(UnsetLocalViewUI, view, null);
            }
            catch (Exception ex)
            {
                Log.Error("Could not unset local view.", ex);
            }

            return true;
        }

        /// <summary>
        /// Gets the remote view.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The remote view.</returns>
        public T GetRemoteView(string id)
        {
            if (id == null)
            {
                return default(T);
            }

            return GetNewestRemoteView(id);
        }

        /// <summary>
        /// Returns index 0, the most recently added view for the ID.
        /// </summary>
        private T GetNewestRemoteView(string id)
        {
            var remoteViews = GetRemoteViewsInternal(id);

            if (remoteViews == null)
            {
                return default(T);
            }

            return remoteViews[0];
        }

        /// <summary>
        /// Returns the last entry, the earliest added view still stored for the ID.
        /// </summary>
        private T GetOldestRemoteView(string id)
        {
            var remoteViews = GetRemoteViewsInternal(id);

            if (remoteViews == null)
            {
                return default(T);
            }

            return remoteViews[remoteViews.Count - 1];
        }

        private List<T> GetRemoteViewsInternal(string id)
        {
            // This throws, unlike GetRemoteView, which returns default(T) for a null ID.
            if (id == null)
            {
                throw new Exception("The ID cannot be null.");
            }

            return DoGetRemoteViews(id);
        }

        /// <summary>
        /// Adds the remote media.
        /// </summary>
        /// <param name="remoteMedia">The remote media.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool AddRemoteMedia(IViewableMedia<T> remoteMedia)
        {
            if (remoteMedia == null)
            {
                return false;
            }

            return AddRemoteView(remoteMedia.Id, remoteMedia.View);
        }

        /// <summary>
        /// Adds the remote view.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="view">The view.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool AddRemoteView(string id, T view)
        {
            if (id == null)
            {
                Log.Warn("Could not add remote view. The ID cannot be null.");
                return false;
            }

            if (view == null)
            {
                Log.Warn("Could not add remote view. The view cannot be null.");
                return false;
            }

            try
            {
                DispatchToMainThread(AddRemoteViewUI, id, view);
            }
            catch (Exception ex)
            {
                Log.Error("Could not add remote view.", ex);
            }

            return true;
        }

        /// <summary>
        /// Removes the remote media.
        /// </summary>
        /// <param name="remoteMedia">The remote media.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool RemoveRemoteMedia(IViewableMedia<T> remoteMedia)
        {
            if (remoteMedia == null)
            {
                return false;
            }

            return RemoveRemoteView(remoteMedia.Id);
        }

        /// <summary>
        /// Removes the remote view.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool RemoveRemoteView(string id)
        {
            if (id == null)
            {
                Log.Warn("Could not remove remote view. The ID cannot be null.");
                return false;
            }

            // Only the oldest view for this ID is removed. An ID added twice keeps its newer view
            // until a second call. The method still returns true when the ID has no view.
            var view = GetOldestRemoteView(id);

            if (view != null)
            {
                try
                {
                    DispatchToMainThread(RemoveRemoteViewUI, id, view);
                }
                catch (Exception ex)
                {
                    Log.Error("Could not remove remote view.", ex);
                }
            }

            return true;
        }

        /// <summary>
        /// Swaps the remote media.
        /// </summary>
        /// <param name="remoteMediaToRemove">The remote media to remove.</param>
        /// <param name="remoteMediaToAdd">The remote media to add.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool SwapRemoteMedia(IViewableMedia<T> remoteMediaToRemove, IViewableMedia<T> remoteMediaToAdd)
        {
            if (remoteMediaToRemove == null)
            {
                return false;
            }

            if (remoteMediaToAdd == null)
            {
                return false;
            }

            return SwapRemoteView(remoteMediaToRemove.Id, remoteMediaToAdd.Id, remoteMediaToAdd.View);
        }

        /// <summary>
        /// Swaps the remote view.
        /// </summary>
        /// <param name="idToRemove">The identifier to remove.</param>
        /// <param name="idToAdd">The identifier to add.</param>
        /// <param name="viewToAdd">The view to add.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool SwapRemoteView(string idToRemove, string idToAdd, T viewToAdd)
        {
            if (idToRemove == null)
            {
                Log.Warn("Could not swap remote view. The ID to remove cannot be null.");
                return false;
            }

            if (idToAdd == null)
            {
                Log.Warn("Could not swap remote view. The ID to add cannot be null.");
                return false;
            }

            if (viewToAdd == null)
            {
                Log.Warn("Could not swap remote view. The view to add cannot be null.");
                return false;
            }

            // The view to remove is resolved now on the calling thread, before the dispatch. If
            // the ID has no view, only the add happens.
            DoSwapRemoteView(idToRemove, GetOldestRemoteView(idToRemove), idToAdd, viewToAdd);

            return true;
        }

        private void DoSwapRemoteView(string idToRemove, T viewToRemove, string idToAdd, T viewToAdd)
        {
            try
            {
                // Removal and addition run in one dispatched action, removal first, so the old
                // view is out before the new one is added.
                DispatchToMainThread((unused1, unused2) =>
                {
                    if (viewToRemove != null)
                    {
                        RemoveRemoteViewUI(idToRemove, viewToRemove);
                    }

                    AddRemoteViewUI(idToAdd, viewToAdd);

                }, null, null);
            }
            catch (Exception ex)
            {
                Log.Error("Could not swap remote view.", ex);
            }
        }

        /// <summary>
        /// Gets the remote views.
        /// </summary>
        /// <param name="ids">The identifiers.</param>
        /// <returns>The remote views.</returns>
        public List<T> GetRemoteViews(string[] ids)
        {
            if (ids == null)
            {
                throw new Exception("Could not get remote views. The IDs cannot be null.");
            }

            var views = new List<T>();

            // The lock is held across the loop so every entry comes from the same table state.
            // GetRemoteView takes the same lock again on this thread. The result has one entry per
            // ID in the same order, with default(T) for a null or unknown ID.
            lock (RemoteViewsLock)
            {
                foreach (var id in ids)
                {
                    views.Add(GetRemoteView(id));
                }
            }

            return views;
        }

        /// <summary>
        /// Adds the remote views.
        /// </summary>
        /// <param name="ids">The identifiers.</param>
        /// <param name="views">The views.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool AddRemoteViews(string[] ids, T[] views)
        {
            if (ids == null)
            {
                Log.Warn("Could not add remote views. The IDs cannot be null.");
                return false;
            }

            if (views == null)
            {
                Log.Warn("Could not add remote views. The views cannot be null.");
                return false;
            }

            if (ids.Length != views.Length)
            {
                Log.Warn("Could not add remote views. The number of IDs and views must match.");
                return false;
            }

            try
            {
                DispatchToMainThread(AddRemoteViewsUI, ids, views);
            }
            catch (Exception ex)
            {
                Log.Error("Could not add remote views.", ex);
            }

            return true;
        }

        /// <summary>
        /// Removes the remote views.
        /// </summary>
        /// <param name="ids">The identifiers.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool RemoveRemoteViews(string[] ids)
        {
            if (ids == null)
            {
                Log.Warn("Could not remove remote views. The IDs cannot be null.");
                return false;
            }

            try
            {
                // The views are looked up now, one per ID, before the dispatch, and are paired
                // with the IDs by index on the main thread.
                DispatchToMainThread(RemoveRemoteViewsUI, ids, GetRemoteViews(ids));
            }
            catch (Exception ex)
            {
                Log.Error("Could not remove remote views.", ex);
            }

            return true;
        }

        /// <summary>
        /// Swaps the remote views.
        /// </summary>
        /// <param name="idsToRemove">The identifiers to remove.</param>
        /// <param name="idsToAdd">The identifiers to add.</param>
        /// <param name="viewsToAdd">The views to add.</param>
        /// <returns>A value indicating true if successful, false otherwise.</returns>
        public bool SwapRemoteViews(string[] idsToRemove, string[] idsToAdd, T[] viewsToAdd)
        {
            if (idsToRemove == null)
            {
                Log.Warn("Could not swap remote views. The IDs to remove cannot be null.");
                return false;
            }

            if (idsToAdd == null)
            {
                Log.Warn("Could not swap remote views. The IDs to add cannot be null.");
                return false;
            }

            if (viewsToAdd == null)
            {
                Log.Warn("Could not swap remote views. The views to add cannot be null.");
                return false;
            }

            if (idsToAdd.Length != viewsToAdd.Length)
            {
                Log.Warn("Could not swap remote views. The number of IDs and views to add must match.");
                return false;
            }

            DoSwapRemoteViews(idsToRemove, GetRemoteViews(idsToRemove), idsToAdd, viewsToAdd);

            return true;
        }

        private void DoSwapRemoteViews(string[] idsToRemove, List<T> viewsToRemove, string[] idsToAdd, T[] viewsToAdd)
        {
            try
            {
                DispatchToMainThread((unused1, unused2) =>
                {
                    RemoveRemoteViewsUI(idsToRemove, viewsToRemove);
                    AddRemoteViewsUI(idsToAdd, viewsToAdd);

                }, null, null);
            }
            catch (Exception ex)
            {
                Log.Error("Could not swap remote views.", ex);
            }
        }

        /// <summary>
        /// Gets the remote view identifiers.
        /// </summary>
        public string[] GetRemoteViewIds()
        {
            return DoGetRemoteViewsIds();
        }

        /// <summary>
        /// Gets the remote views.
        /// </summary>
        public List<T> GetRemoteViews()
        {
            return GetRemoteViews(GetRemoteViewIds());
        }

        /// <summary>
        /// Removes the remote views.
        /// </summary>
        public void RemoveRemoteViews()
        {
            // With no remote views this sends an empty batch, which still runs one Layout.
            RemoveRemoteViews(GetRemoteViewIds());
        }

        /// <summary>
        /// Resets the layout manager.
        /// </summary>
        public void Reset()
        {
            // Both steps are dispatched, remote views first, then the local view.
            RemoveRemoteViews();
            UnsetLocalView();
        }

        /// <summary>
        /// DispatchToMainThread passes two object arguments, so the UI methods take objects and
        /// cast them back.
        /// </summary>
        private void SetLocalViewUI(object viewObj, object unused)
        {
            var view = (T)viewObj;
            // The previous view is removed before the new one is added. Setting the same view
            // again removes it and adds it back.
            var prevLocalView = LocalView;

            if (prevLocalView != null)
            {
                RemoveView(prevLocalView);
            }

            LocalView = view;
            AddView(view);

            Layout();
        }

        private void UnsetLocalViewUI(object viewObj, object unused)
        {
            // The view is the one read when UnsetLocalView was called, not LocalView as it is now.
            var view = (T)viewObj;

            LocalView = default(T);
            RemoveView(view);

            Layout();
        }

        private void AddRemoteViewUI(object idObj, object viewObj)
        {
            var id = (string)idObj;
            var view = (T)viewObj;

            lock (RemoteViewsLock)
            {
                var remoteViews = new List<T>();

                remoteViews.Add(view);

                var prevRemoteViews = GetRemoteViewsInternal(id);

                if (prevRemoteViews != null)
                {
                    remoteViews.AddRange(prevRemoteViews);
                }

                // The view is added to the parent before the table is updated. Layout runs only
                // after both steps, so it sees the new entry.
                AddView(view);

                // Each ID maps to a list ordered newest first: the added view goes to index 0 and
                // earlier views follow. A new list replaces the old one, and the stored list is
                // never changed in place, because DoGetRemoteViews hands the stored list to
                // callers who read it after the lock is released.
                RemoteViewsTable[id] = remoteViews;

                if (!InBatch)
                {
                    Layout();
                }
            }
        }

        private void RemoveRemoteViewUI(object idObj, object viewObj)
        {
            var id = (string)idObj;
            var view = (T)viewObj;

            lock (RemoteViewsLock)
            {
                var remoteViews = new List<T>();

                var prevRemoteViews = GetRemoteViewsInternal(id);

                if (prevRemoteViews != null)
                {
                    remoteViews.AddRange(prevRemoteViews);
                }

                // List.Remove drops only the first match. RemoveView is called even when the view
                // was not in the list.
                remoteViews.Remove(view);

                RemoveView(view);

                // An ID is dropped once its last view is gone, so stored lists are never empty.
                // This keeps the index reads in GetNewestRemoteView and GetOldestRemoteView in
                // range.
                if (remoteViews.Count == 0)
                {
                    RemoteViewsTable.Remove(id);
                }
                else
                {
                    RemoteViewsTable[id] = remoteViews;
                }

                if (!InBatch)
                {
                    Layout();
                }
            }
        }

        private void AddRemoteViewsUI(object idsObj, object viewsObj)
        {
            var ids = (string[])idsObj;
            var views = (T[])viewsObj;

            lock (RemoteViewsLock)
            {
                // Layout runs once after the loop, not once per view. For 3 IDs that is 1 call
                // instead of 3. The loop expects ids and views to be the same length, which the
                // public callers check or build.
                InBatch = true;

                for (var i = 0; i < ids.Length; i++)
                {
                    AddRemoteViewUI(ids[i], views[i]);
                }

                InBatch = false;

                Layout();
            }
        }

        private void RemoveRemoteViewsUI(object idsObj, object viewsObj)
        {
            var ids = (string[])idsObj;
            var views = (List<T>)viewsObj;

            lock (RemoteViewsLock)
            {
                InBatch = true;

                for (var i = 0; i < ids.Length; i++)
                {
                    // views[i] was looked up for ids[i] when the call was made, not now. If the ID
                    // was unknown then, views[i] is default(T).
                    RemoveRemoteViewUI(ids[i], views[i]);
                }

                InBatch = false;

                Layout();
            }
        }

        /// <summary>
        /// Performs a layout on the main thread.
        /// </summary>
        public void LayoutOnMainThread()
        {
            // Lets callers on another thread request a layout, since Layout itself is left to the
            // subclass and is called here only from main-thread paths.
            DispatchToMainThread(LayoutOnMainThreadUI, null, null);
        }

        private void LayoutOnMainThreadUI(object unused1, object unused2)
        {
            Layout();
        }
    }
}
