/*
 * Account record that raises PropertyChanged when ID, Username, DisplayName or EmailAddress is
 * set, so bound UI refreshes. IsTester and IsStaffMember are plain auto-properties, so changes to
 * them are not announced.
 */
using System;
using System.ComponentModel;

namespace CalmeFen
{
    public class UserAccount : INotifyPropertyChanged
    {
        private int m_id;
        public int ID
        {
            get { return m_id; }
            // Each setter notifies on every assignment, even when the value is unchanged.
            set { m_id = value; NotifyPropertyChanged("ID"); }
        }
        private String m_username;
        public String Username
        {
            get { return m_username; }
            set { m_username = value; NotifyPropertyChanged("Username"); }
        }
        private String m_displayname;
        public String DisplayName
        {
            get { return m_displayname; }
            set { m_displayname = value; NotifyPropertyChanged("DisplayName"); }
        }
        private String m_email;
        public String EmailAddress
        {
            get { return m_email; }
            set { m_email = value; NotifyPropertyChanged("EmailAddress"); }
        }
        public Boolean IsTester { get; set; }
        public Boolean IsStaffMember { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String property)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
