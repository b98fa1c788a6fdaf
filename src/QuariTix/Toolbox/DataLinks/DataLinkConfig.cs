using System;
using System.ComponentModel;

using QuariTix.Toolbox.BaseStructures;

namespace QuariTix.Toolbox.DataLinks
{
    /// <summary>
    /// Defines a generic DataLink configuration.
    /// </summary>
    public abstract class DataLinkConfig : IEquatable<DataLinkConfig>, INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        ///Indicates that the config was changed afer the Config is programmed to the datalink.
        /// </summary>
        public bool IsChanged { get; set; } = false;

        /// <summary>
        /// Indicates whether or not the current instance is valid.
        /// </summary>
        public bool IsValid { get; private set; } = false;

        /// <summary>
        /// Returns a value indicating whether the specified Object is equal to the current Object.
        /// </summary>
        /// <param name="obj">The Object to compare with the current Object.</param>
        /// <returns>True if the specified Object is equal to the current Object; otherwise, false.</returns>
        public override bool Equals(object obj)
        {
            // A non-config object becomes null here, and the typed Equals decides the result for
            // null.
            return Equals(obj as DataLinkConfig);
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public abstract override string ToString();

        /// <summary>
        /// Determines whether the specified instance is equal to the current object.
        /// </summary>
        /// <param name="other">The object to compare with the current object.</param>
        /// <returns>true if this object accepts the same parameters and values; otherwise, false.</returns>
        public abstract bool Equals(DataLinkConfig other);

        /// <summary>
        /// Returns a hash code for the underlying object.
        /// </summary>
        /// <returns>A hash code for the current <see cref="System.Object" />.</returns>
        public abstract override int GetHashCode();

        /// <summary>
        /// Called to verify that all parameters are within valid ranges for the given datalink.
        /// </summary>
        /// <exception cref="DataLinkConfigException">Thrown if the configuration parameters are outside legal values.</exception>
        protected abstract void DoVerifyParameters();

        /// <summary>
        /// Called to test that the given data link configuration can establish a connection to another device,
        /// if a connection is required.
        /// </summary>
        /// <exception cref="DataLinkConfigException">Thrown if a connection cannot be established.</exception>
        protected abstract void DoVerifyConnection();

        /// <summary>
        /// Calls the implementation specific VerifyParameters and returns true if the config is valid.
        /// </summary>
        /// <exception cref="DataLinkConfigException">Thrown if the configuration parameters are outside legal values.</exception>
        public void VerifyParameters()
        {
            try
            {
                // IsValid becomes true only when DoVerifyParameters returns without throwing.
                DoVerifyParameters();
                IsValid = true;
            }
            catch (Exception x)
            {
                // Any failure clears IsValid, so a config that was valid earlier is re-verified
                // the next time Configure sees it.
                IsValid = false;
                // A DataLinkConfigException is rethrown with its stack intact. Other exceptions
                // are wrapped, so callers need to catch only this one type.
                if (x is DataLinkConfigException)
                    throw;

                throw new DataLinkConfigException(
                    $"The data link configuration is invalid.",
                    x);
            }
            finally
            {
                // This is in finally, so IsChanged is cleared even when verification fails.
                IsChanged = false;
            }
        }

        /// <summary>
        /// Calls the implementation specific VerifyParameters and checks connectivity of the datalink.
        /// returns true if the config is valid and a connection could be established (if required) by the Datalink type.
        /// </summary>
        /// <exception cref="DataLinkConfigException">Thrown if the configuration parameters are outside legal values.</exception>
        public void VerifyParametersForConnection()
        {
            try
            {
                // Parameter checks run first. A parameter failure stops before DoVerifyConnection,
                // and IsValid reflects the parameter check only.
                VerifyParameters();
                DoVerifyConnection();
            }
            catch (Exception x)
            {
                // An exception already wrapped by VerifyParameters passes through unchanged
                // instead of being wrapped twice.
                if (x is DataLinkConfigException)
                    throw;

                throw new DataLinkConfigException(
                    $"The data link configuration cannot be used to open a connection.",
                    x);
            }
            finally
            {
                // IsChanged is cleared here regardless of the outcome, just as in
                // VerifyParameters.
                IsChanged = false;
            }
        }

        /// <summary>
        /// Stores a parameter value; a new value sets <see cref="IsChanged"/> and raises <see cref="PropertyChanged"/>.
        /// </summary>
        protected void Set<T>(ref T field, T value, PropertyChangedEventArgs e)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;

            field = value;
            IsChanged = true;

            OnPropertyChanged(e);
        }

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        protected void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }
    } // End of DataLinkConfig

    /// <summary>
    /// Marks a property in a DataLinkConfig subclass as a configuration parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DataLinkConfigParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// Describes datalink configuration events.
    /// </summary>
    /// <seealso cref="System.EventArgs" />
    public class DataLinkConfigEventArgs : EventArgs
    {
    } // End of DataLinkConfigEventArgs

    /// <summary>
    /// Handlers set Cancel to true to make Configure throw before any change is applied.
    /// </summary>
    public class DataLinkConfigChangingEventArgs : DataLinkConfigEventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating whether the operation is canceled.
        /// </summary>
        /// <value><c>true</c> if the operation shall be canceled; otherwise, <c>false</c>.</value>
        public bool Cancel { get; set; } = false;
    }

    /// <summary>
    /// Describes datalink configuration changed events.
    /// </summary>
    public class DataLinkConfigChangedEventArgs : DataLinkConfigEventArgs
    {
    } // End of DataLinkConfigChangedEventArgs

    /// <summary>
    /// Describes a data link exhaustion event.
    /// </summary>
    public class DataLinkExhaustedEventArgs : DataLinkConfigEventArgs
    {
        /// <summary>
        /// Gets the statistics.
        /// </summary>
        /// <value>The statistics.</value>
        public DataLinkStats Statistics { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkExhaustedEventArgs"/> class.
        /// </summary>
        /// <param name="stats">The statistics of the datalink.</param>
        public DataLinkExhaustedEventArgs(DataLinkStats stats)
        {
            // The statistics are fixed at construction and cannot be changed afterwards.
            Statistics = stats;
        }
    }

    /// <summary>
    /// Describes a data link configuration change events.
    /// </summary>
    public class DataLinkConfigChangeAppliedEventArgs : DataLinkConfigEventArgs
    {
    }

    /// <summary>
    /// Describes a data link general exception.
    /// </summary>
    /// <seealso cref="System.Exception" />
    [Serializable]
    public class DataLinkException : Exception
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkException" /> class.
        /// </summary>
        public DataLinkException() : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DataLinkException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkException" /> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">The inner exception.</param>
        public DataLinkException(string message, Exception inner)
            : base(message, inner)
        {
        }

        /// <summary>
        /// This is the serialization constructor required by the [Serializable] attribute on this
        /// class. The derived exception types shown do not declare one.
        /// </summary>
        protected DataLinkException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }

        #endregion
    }

    /// <summary>
    /// Describes a data link configuration exception.
    /// </summary>
    /// <seealso cref="DataLinkException" />
    public class DataLinkConfigException : DataLinkException, IUserFacingException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkConfigException" /> class.
        /// </summary>
        public DataLinkConfigException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkConfigException" /> class.
        /// </summary>
        /// <param name="message">Message of the respective exception.</param>
        public DataLinkConfigException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkConfigException" /> class.
        /// </summary>
        /// <param name="message">Message of the respective exception.</param>
        public DataLinkConfigException(string message, Exception inner)
            : base(message, inner)
        {
        }

        #endregion
    }

    /// <summary>
    /// Describes a test or tool usage error with a user-facing message.
    /// </summary>
    /// <seealso cref="DataLinkException" />
    public class DataLinkTestException : DataLinkException, IUserFacingException
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkTestException"/> class with a
        /// specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public DataLinkTestException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkTestException"/> class with a
        /// specified error message and a reference to the inner exception that is the cause
        /// of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="inner">
        /// The exception that is the cause of the current exception. If the innerException
        /// parameter is not a null reference, the current exception is raised in a catch
        /// block that handles the inner exception.
        /// </param>
        public DataLinkTestException(string message, Exception inner) : base(message, inner)
        {
        }

        #endregion
    }

    /// <summary>
    /// Thrown when a datalink operation is requested without a config.
    /// </summary>
    /// <remarks>
    /// This exception indicates that a datalink was opened and no config was provided.
    /// </remarks>
    /// <seealso cref="DataLinkConfigException" />
    public class DataLinkConfigNullException : DataLinkConfigException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataLinkConfigException" /> class.
        /// </summary>
        public DataLinkConfigNullException() : base("Data link configuration is missing.")
        {
        }
    }

} // End of namespace
