/*
 * Sends mail as a chain of asynchronous session steps: connect, authenticate, send, and then quit
 * and close when CloseAfterSend is true. Each callback ends the step that just finished and begins
 * the next, passing along the same SimpleAsyncResult, whose Tag holds this operation. A failure at
 * any step is stored on that result's Exception and completes it, which ends the chain. On success
 * the result completes after the last step.
 */
using System;

using JalvaRia.Net.Client.Smtp;
using JalvaRia.Net.Mail;

class SmtpSendOperation
{
    private SmtpSession session;
    private MailMessage message;
    private Exception error;
    private bool closeAfterSend = true;

    public SmtpSendOperation(
        SmtpSession session,
        MailMessage message,
        bool closeAfterSend)
    {
        this.Session = session;
        this.Message = message;
        this.CloseAfterSend = closeAfterSend;
    }

    public SmtpSession Session
    {
        get
        {
            return this.session;
        }

        set
        {
            this.session = value;
        }
    }

    public MailMessage Message
    {
        get
        {
            return this.message;
        }

        set
        {
            this.message = value;
        }
    }

    public bool CloseAfterSend
    {
        get
        {
            return this.closeAfterSend;
        }

        set
        {
            this.closeAfterSend = value;
        }
    }

    public Exception Error
    {
        get
        {
            return this.error;
        }

        set
        {
            this.error = value;
        }
    }

    /// <summary>
    /// Entry point of the chain. The connect must have been begun with a SimpleAsyncResult as its
    /// state whose Tag is a SmtpSendOperation; otherwise the casts give null and the access to Tag
    /// or Session throws before the try.
    /// </summary>
    public static void OnConnected(IAsyncResult r)
    {
        SimpleAsyncResult ar = r.AsyncState as SimpleAsyncResult;
        SmtpSendOperation s = ar.Tag as SmtpSendOperation;
        try
        {
            s.Session.EndConnect(r);
            s.Session.BeginAuthenticate(onAuthenticated, ar);
        }
        catch (Exception exception)
        {
            ar.Exception = exception;
            ar.Complete();
        }
    }

    private static void onAuthenticated(IAsyncResult r)
    {
        SimpleAsyncResult ar = r.AsyncState as SimpleAsyncResult;
        SmtpSendOperation s = ar.Tag as SmtpSendOperation;
        try
        {
            s.Session.EndAuthenticate(r);
            s.Session.BeginSend(s.Message, onSentMessage, ar);
        }
        catch (Exception exception)
        {
            ar.Exception = exception;
            ar.Complete();
        }
    }

    private static void onSentMessage(IAsyncResult r)
    {
        SimpleAsyncResult ar = r.AsyncState as SimpleAsyncResult;
        SmtpSendOperation s = ar.Tag as SmtpSendOperation;
        try
        {
            s.Session.EndSend(r);
            // Quit and Close run only when CloseAfterSend is true; when it is false the session is
            // left open and the result completes at once.
            if (s.CloseAfterSend)
            {
                s.Session.BeginQuit(onQuit, ar);
                return;
            }

            ar.Complete();
        }
        catch (Exception exception)
        {
            ar.Exception = exception;
            ar.Complete();
        }
    }

    private static void onQuit(IAsyncResult r)
    {
        SimpleAsyncResult ar = r.AsyncState as SimpleAsyncResult;
        SmtpSendOperation s = ar.Tag as SmtpSendOperation;
        try
        {
            s.Session.EndQuit(r);
            // Close runs only after EndQuit returns; if EndQuit throws, the session is not closed
            // here.
            s.Session.Close();
            ar.Complete();
        }
        catch (Exception exception)
        {
            ar.Exception = exception;
            ar.Complete();
        }
    }
}
