/*
 * Tracks a view and view model through weak references, so holding this object does not keep them
 * alive. A null argument leaves its reference unset, and that side then reads as null and not
 * alive.
 */
using System;

namespace This.Regions {
	public class RegionPartLifetime {
		WeakReference refView;
		WeakReference refViewModel;

		public RegionPartLifetime(object view, object viewModel) {
			if(view != null)
				this.refView = new WeakReference(view);

            if(viewModel != null)
                this.refViewModel = new WeakReference(viewModel);
		}

		public object View 
            => this.refView?.IsAlive == true ? this.refView.Target : null;
		public object ViewModel 
            => this.refViewModel?.IsAlive == true ? this.refViewModel.Target : null;

		/// <summary>
		/// True while either the view or the view model can still be reached.
		/// </summary>
		public bool IsAlive 
            => (this.refView?.IsAlive ?? false) || (this.refViewModel?.IsAlive ?? false);
	}
}
