/*
 * Holds a task's progress for binding: name, description, speed and percentage, each raising
 * PropertyChanged on set. Raw values go through Report, which stores LastValue and forwards them
 * to an internal Progress<T>. That object then calls OnProgressChanged, which stores the value
 * again and raises ProgressChanged with the current PercentDone truncated to int.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedFunctions
{
    public class ProgressDetailContainer<T>:INotifyPropertyChanged
    {
        /// <summary>
        /// Target value the reported values are measured against; VideoUtils divides by it to
        /// compute PercentDone, and 0 disables that.
        /// </summary>
        public T ExpectedEndValue { get; set; }

        private double percentDone;
        private string currentSpeed;
        private string currentStateDescription;
        private string currentStateName;

        public event PropertyChangedEventHandler PropertyChanged;

        public event ProgressChangedEventHandler ProgressChanged;

        public ProgressDetailContainer() : this(default(T))
        {
        }

        public ProgressDetailContainer(T expectedEndValue)
        {
            // Progress<T> delivers callbacks through the synchronization context current when this
            // constructor runs, so ProgressChanged fires there, possibly after Report has
            // returned.
            progress = new Progress<T>(OnProgressChanged);
            ExpectedEndValue = expectedEndValue;
        }

        private void OnProgressChanged(T value)
        {
            LastValue = value;
            // PercentDone is read at callback time, so it reflects whatever was set by then, not
            // necessarily its value when Report ran.
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs((int)PercentDone, value));
        }

        private T lastValue;
        public T LastValue
        {
            get => lastValue;
            set
            {
                lastValue = value;
                RaisePropertyChanged();
            }
        }

        public string CurrentStateName
        {
            get => currentStateName;
            set
            {
                currentStateName = value;
                RaisePropertyChanged();
            }
        }

        public string CurrentStateDescription
        {
            get => currentStateDescription;
            set
            {
                currentStateDescription = value;
                RaisePropertyChanged();
            }
        }

        public string CurrentSpeed
        {
            get => currentSpeed;
            set
            {
                currentSpeed = value;
                RaisePropertyChanged();
            }
        }

        public double PercentDone
        {
            get => percentDone;
            set
            {
                percentDone = value;
                RaisePropertyChanged();
            }
        }

        private readonly IProgress<T> progress;

        public void Report(T value)
        {
            LastValue = value;
            progress.Report(value);
        }

        /// <summary>
        /// Leaves LastValue and ExpectedEndValue untouched; every setter still raises
        /// PropertyChanged even if the value was already empty.
        /// </summary>
        public void Reset()
        {
            CurrentStateName = "";
            CurrentStateDescription = "";
            CurrentSpeed = "";
            PercentDone = 0;
        }


        private void RaisePropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
