/*
 * Publish/subscribe event carrying a selected screen rectangle together with the region identifier
 * it was chosen for, both settable after construction.
 */
using MainDBEntities.Models;
using System.Windows;
using This.Events;

namespace DrameDor.Events
{
    public class ScreenRegionSelectedEvent : PubSubEvent<ScreenRegionSelectedEventArgs>
    {
    }

    public class ScreenRegionSelectedEventArgs
    {
        public Rect Area { get; set; }
        public ScreenRegionEnum AreaId { get; set; }
        public ScreenRegionSelectedEventArgs(Rect area, ScreenRegionEnum areaId)
        {
            Area = area;
            AreaId = areaId;
        }
    }
}
