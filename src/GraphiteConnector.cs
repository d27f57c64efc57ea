/*
 * Queues metric lines in Graphite's plaintext form and sends them over one TCP connection per
 * report. AddToReport formats and appends a line, and SendReport writes the whole queue in order
 * and then starts a new empty list. Both run under sendLock, so lines added during a send wait for
 * the next report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace GRT
{
    class GraphiteConnector
    {
        private string server;
        private int port;
        private List<string> toSend = new List<string>();
        // Timer ticks can overlap, so toSend is only used under this lock.
        private readonly object sendLock = new object();

        public GraphiteConnector(string server, int port)
        {
            this.server = server;
            this.port = port;
        }

        public void AddToReport(string pathToMetric, dynamic value)
        {
            string message = createGraphiteRequest(pathToMetric, value);
            lock (sendLock)
            {
                this.toSend.Add(message);
            }
        }

        public void SendReport()
        {
            lock (sendLock)
            {
                // If connecting or writing throws, the list is not replaced, so its lines stay
                // queued and go out again with the next report.
                sendStringRequest(toSend);
                toSend = new List<string>();
            }
        }

        private void sendStringRequest(List<string> messages)
        {
            TcpClient connection = new TcpClient();
            try
            {
                connection.Connect(this.server, this.port);

                foreach (string message in messages)
                {
                    var data = new System.Text.ASCIIEncoding().GetBytes(message);
                    connection.GetStream().Write(data, 0, data.Length);
                }
            }
            finally
            {
                // Closed also when connecting or writing throws, so no socket is left open.
                connection.Close();
            }
        }

        private string createGraphiteRequest(string path, dynamic value)
        {
            // With path cpu, value 12 and time 1000, this gives "cpu 12 1000\n", and the value is
            // written with its own ToString.
            return string.Format("{0} {1} {2:d}\n", path, value, this.getUnixTime());
        }

        private int getUnixTime()
        {
           return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
