/*
 * Bundles what a running task receives: message and numeric progress reporters, a handler, a
 * cancellation token and a parameter.
 */
using System;
using System.Threading;

namespace This.Tasks
{
    public class TaskContext<THandler, TParameter>
    {
        public TaskProgress<String> MessageProgress { get; set; }
        public TaskProgress<Double> ProgressProgress { get; set; }
        public THandler TaskHandler { get; set; }
        public CancellationToken CancellationToken { get; set; }
        public TParameter Parameter { get; set; }
    }
}
