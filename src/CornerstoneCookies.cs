/*
 * Wraps ASP.NET cookie access for the current request. The writers set a response cookie's value,
 * an optional expiry, HttpOnly, and Secure when the request came over HTTPS. The reader returns
 * the request cookie's value or null, and the clear helpers drop cookies from the request
 * collection or send back an already-expired copy. The public static strings serve as cookie
 * names. Every member goes through HttpContext.Current, so each one works only on a thread that is
 * serving a request.
 */
using System;
using System.Collections.Generic;
using System.Web;
 
public class CornerstoneCookies
{
	/// <summary>
	/// expires counts days from server local time. The default 0 leaves Expires unset, which gives
	/// a session cookie, and a negative value gives a past expiry. Indexing Response.Cookies[name]
	/// creates the cookie if it is absent, so each later index reaches that same cookie.
	/// </summary>
	public static void WriteCookieValue( string name, string value, int expires = 0)
	{
		HttpContext.Current.Response.Cookies[name].Value = value;
		if( expires != 0  ) HttpContext.Current.Response.Cookies[name].Expires = System.DateTime.Now.AddDays(expires);
        if (IsSecureConnection())
        {
            HttpContext.Current.Response.Cookies[name].Secure = true;
        }
        HttpContext.Current.Response.Cookies[name].HttpOnly = true;
    }

    /// <summary>
    /// Works like WriteCookieValue, but expires counts seconds: 90 gives now plus a minute and a
    /// half, and 0 still leaves Expires unset.
    /// </summary>
    public static void WriteCookieValueSeconds(string name, string value, int expires)
    {
        HttpContext.Current.Response.Cookies[name].Value = value;
        if (expires != 0) HttpContext.Current.Response.Cookies[name].Expires = System.DateTime.Now.AddSeconds(expires);
        if (IsSecureConnection())
        {
            HttpContext.Current.Response.Cookies[name].Secure = true;
        }
        HttpContext.Current.Response.Cookies[name].HttpOnly = true;
    }

    /// <summary>
    /// Returns null when the request carries no cookie of that name, so callers must tell null
    /// apart from an empty value.
    /// </summary>
    public static string ReadCookieValue(string name)
	{
        string returnVal = null;
		if( HttpContext.Current.Request.Cookies[name] != null  ) returnVal = HttpContext.Current.Request.Cookies[name].Value;
        return returnVal;
	}

    public static bool IsSecureConnection()
    {
        // True only when the HTTPS server variable is "on" in any letter case; a missing variable
        // or "off" gives false.
        if (HttpContext.Current.Request.ServerVariables["HTTPS"] != null && string.Equals(HttpContext.Current.Request.ServerVariables["HTTPS"], "ON", StringComparison.OrdinalIgnoreCase))
            return true;
        else
            return false;
    }

    public static void ClearQuickLinkCookies()
	{
		// Touches only the incoming Request collection, so later ReadCookieValue calls in this
		// request return null for these five names; nothing is written to the Response here.
		HttpContext.Current.Request.Cookies.Remove( CORNERSTONE_COOKIE_QUICKLINK_UNC );
		HttpContext.Current.Request.Cookies.Remove( CORNERSTONE_COOKIE_TICKET_ID );
		HttpContext.Current.Request.Cookies.Remove( CORNERSTONE_COOKIE_QUICKSEND_ID );
		HttpContext.Current.Request.Cookies.Remove( CORNERSTONE_COOKIE_QUICLINK_AUTH );
        HttpContext.Current.Request.Cookies.Remove(CORNERSTONE_COOKIE_AD_HOC);
        
	}

    public static void ClearCookie(string name)
    {
        // Looks in the Request collection, so only a cookie the browser actually sent can be
        // cleared.
        HttpCookie cookie = HttpContext.Current.Request.Cookies[name];
        if (cookie != null)
        {
            // Sending the cookie back with an expiry a day in the past tells the browser to drop
            // it, and removing it from Request makes later reads in this request return null.
            cookie.Expires = DateTime.Now.AddDays(-1);
            HttpContext.Current.Response.Cookies.Add(cookie);
            HttpContext.Current.Request.Cookies.Remove(name);
        }
    }

    public static String CORNERSTONE_COOKIE_DIRECTORY_STATE = "CORNERSTONE_COOKIE_DIRECTORY_STATE";

	public static String CORNERSTONE_COOKIE_SORT_VALUE = "CORNERSTONE_COOKIE_SORT_VALUE";
	public static String CORNERSTONE_COOKIE_SORT_DIRECTION = "CORNERSTONE_COOKIE_SORT_DIRECTION";

	public static String CORNERSTONE_COOKIE_ITEMS_PER_PAGE = "CORNERSTONE_COOKIE_ITEMS_PER_PAGE";
	public static String CORNERSTONE_COOKIE_SELECTED_PAGE = "CORNERSTONE_COOKIE_SELECTED_PAGE";

	public static String CORNERSTONE_COOKIE_QUICKLINK_UNC = "CORNERSTONE_COOKIE_QUICKLINK_UNC";
	public static String CORNERSTONE_COOKIE_TICKET_ID = "CORNERSTONE_COOKIE_TICKET_ID";

	public static String CORNERSTONE_COOKIE_QUICKSEND_ID = "CORNERSTONE_COOKIE_QUICKSEND_ID";

    public static String CORNERSTONE_COOKIE_DRAGDROP_NOTIFY_HIDE = "CORNERSTONE_COOKIE_DRAGDROP_NOTIFY_HIDE";

    public static String CORNERSTONE_COOKIE_SEARCH_VALUE = "CORNERSTONE_COOKIE_SEARCH_VALUE";
    public static String CORNERSTONE_COOKIE_AD_HOC = "CORNERSTONE_COOKIE_AD_HOC";

    public static String CORNERSTONE_COOKIE_QUICLINK_AUTH = "CORNERSTONE_COOKIE_QUICLINK_AUTH";
    
}
