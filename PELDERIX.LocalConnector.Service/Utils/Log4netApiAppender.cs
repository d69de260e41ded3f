using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using PELDERIX.LocalConnector.Service.Models;
using log4net.Appender;
using log4net.Core;

namespace PELDERIX.LocalConnector.Service.Utils
{
    /// <summary>
    /// Sends logged error messages to the API.
    /// </summary>
    public class Log4netApiAppender : BufferingAppenderSkeleton
    {
        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public Log4netApiAppender()
            : base()
        {
            m_parameters = new System.Collections.ArrayList();
        }

        #endregion // Public Constructors

        /// <summary>
        /// Gets or sets the <see cref="SecurityContext"/> used to call the API.
        /// </summary>
        /// <value>
        /// The <see cref="SecurityContext"/> used to call the API.
        /// </value>
        /// <remarks>
        /// <para>
        /// Unless a <see cref="SecurityContext"/> specified here for this appender
        /// the <see cref="SecurityContextProvider.DefaultProvider"/> is queried for the
        /// security context to use. The default behavior is to use the security context
        /// of the current thread.
        /// </para>
        /// </remarks>
        public SecurityContext SecurityContext
        {
            get { return m_securityContext; }
            set { m_securityContext = value; }
        }

        #region Protected Members

        /// <summary>
        /// The security context to use for privileged calls
        /// </summary>
        private SecurityContext m_securityContext;

        #endregion Private Members

        public override void ActivateOptions()
        {
            base.ActivateOptions();

            if (this.SecurityContext == null)
            {
                this.SecurityContext = SecurityContextProvider.DefaultProvider.CreateSecurityContext(this);
            }
        }

        /// <summary>
        /// Close this appender instance.
        /// </summary>
        override protected void OnClose()
        {
            base.OnClose();
        }


        #region Override implementation of BufferingAppenderSkeleton

        /// <summary>
        /// Posts the error messages of the events to the API.
        /// </summary>
        /// <param name="events">The events to send.</param>
        override protected void SendBuffer(LoggingEvent[] events)
        {
            try
            {
                List<ErrorMessage> logevents = new List<ErrorMessage>();

                foreach (var evt in events)
                {
                    ErrorMessage m = (ErrorMessage)evt.MessageObject;
                    if (m!=null)
                        logevents.Add(m);
                }

                using (HttpClient client = new HttpClient
                {
                    BaseAddress = new Uri(ConfigurationManager.AppSettings["Basepath"] + "/api/localconnector/"),
                    DefaultRequestHeaders = { Accept = { new MediaTypeWithQualityHeaderValue("application/json") } }
                })
                {
                    client.PostAsJsonAsync("logerrors", logevents).Wait();
                }
            }
            catch (Exception e)
            {
                ErrorHandler.Error("Exception while writing to api", e);
            }
        }


        #endregion

        /// <summary>
        /// Adds a parameter to the command.
        /// </summary>
        /// <param name="parameter">The parameter to add to the command.</param>
        /// <remarks>
        /// <para>
        /// Adds a parameter to the ordered list of command parameters.
        /// </para>
        /// </remarks>
        public void AddParameter(AdoNetAppenderParameter parameter)
        {
            m_parameters.Add(parameter);
        }

        #region Protected Methods

        /// <summary>
        /// Generate a <see cref="string"/> of text representing the <see cref="LoggingEvent"/>
        /// that can be inserted into the repository.
        /// </summary>
        /// <param name="logEvent"></param>
        /// <returns></returns>
        protected virtual string GetLogStatement(LoggingEvent logEvent)
        {
            if (Layout == null)
            {
                ErrorHandler.Error("AdoNetAppender: No Layout specified.");
                return "";
            }
            else
            {
                System.IO.StringWriter writer = new System.IO.StringWriter(System.Globalization.CultureInfo.InvariantCulture);
                Layout.Format(writer, logEvent);
                return writer.ToString();
            }
        }

        #endregion // Protected Methods

        #region Protected Instance Fields

        /// <summary>
        /// The list of <see cref="AdoNetAppenderParameter"/> objects.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The list of <see cref="AdoNetAppenderParameter"/> objects.
        /// </para>
        /// </remarks>
        protected System.Collections.ArrayList m_parameters;

        #endregion // Protected Instance Fields

        #region Static Members

        /// <summary>
        /// The fully qualified type of the AdoNetAppender class.
        /// </summary>
        private readonly static Type declaringType = typeof(AdoNetAppender);

        #endregion // Static Members
    }
}
