// Stand-in for the messaging library's response types, which can't be had here: it parses the
// response XML that the back-end stand-in (CrmBackEnd.cs) writes, <Responses> holding a
// <Response> element for each success and an <Error Message="..."/> element for each error.
using System.Collections.Generic;
using System.Xml.Linq;

namespace Sage.Messaging
{
    public interface IMessageResponse
    {
        string Xml { get; }
    }

    public interface IErrorResponse
    {
        string Message { get; }
    }

    public class MessageResponse : IMessageResponse, IErrorResponse
    {
        public MessageResponse(XElement element)
        {
            Xml = element.ToString(SaveOptions.DisableFormatting);
            Message = (string)element.Attribute("Message");
        }

        public string Xml { get; private set; }

        public string Message { get; private set; }
    }

    public class ResponseList<T> : List<T>
    {
        public T Item(int index)
        {
            return this[index];
        }
    }

    public class MessageResponseCollection
    {
        public MessageResponseCollection(string responseXml)
        {
            Successes = new ResponseList<IMessageResponse>();
            Errors = new ResponseList<IErrorResponse>();
            foreach (XElement element in XElement.Parse(responseXml).Elements())
            {
                if (element.Name == "Error")
                {
                    Errors.Add(new MessageResponse(element));
                }
                else
                {
                    Successes.Add(new MessageResponse(element));
                }
            }
        }

        public ResponseList<IMessageResponse> Successes { get; private set; }

        public ResponseList<IErrorResponse> Errors { get; private set; }

        public int SuccessCount
        {
            get { return Successes.Count; }
        }

        public int ErrorCount
        {
            get { return Errors.Count; }
        }
    }
}
