/*
 * Internal class with an id, name, status, two non-nullable DateTime values, a TreatedBy int and a
 * priority. It carries no Table or Key attribute.
 */
using System;

namespace DBModel
{
    class WindowsServiceDescription
    {
        public int id { set; get; }
        public string srv_name { set; get; }
        public string srv_status { set; get; }
        public DateTime srv_dateCreated { set; get; }
        public DateTime srv_dateProcessed { set; get; }
        public int srv_TreatedBy { set; get; }
        public int priority { set; get; }
    }
}
