/*
 * Wraps a typed result with a status code and error details, so a caller can check one object for
 * either data or a failure. A new wrapper starts with no exception and an empty message. Either
 * CreateInternalResponseException overload sets HasException and fills the nested
 * ResponseException. The dynamic overload reads error fields from a dictionary or from an object's
 * members, and falls back to the wrapper's own ExceptionMessage where fields are missing. The
 * Exception overload copies the fields from a caught exception.
 */
using System;

namespace EVROLIN.Model
{
    public class ResponseWrapper<T>
    {
        #region - [ Ctors ] -
             
        public ResponseWrapper()
        { 
            HasException = false;
            // This is an empty string rather than null, so the fallbacks that copy
            // ExceptionMessage yield "" unless a caller sets it first.
            ExceptionMessage = ""; 
        }

        #endregion

        #region - [ Properties ]

        public T Data{get;set;}          
        public T ResponseData {get;set;}          
        public int StatusCode {get;set;}         
        public bool HasException {get;set;} 
        public string ExceptionMessage {get;set;}

        public ResponseException InternalResponseException{get;private set;}

        #endregion

        #region - [ Class ] - 

        public void CreateInternalResponseException(dynamic ResponseObj) 
        {            
            HasException = true;      
            
            if(ResponseObj!=null)
            { 
                // Each key is read only if it is present, so {"Message":"Denied"} gives Message
                // "Denied" and ExceptionType "WebException", with ExceptionMessage and StackTrace
                // copied from the wrapper.
                if(ResponseObj is System.Collections.Generic.IDictionary<string,object>)
                {
                    var d=(System.Collections.Generic.IDictionary<string,object>)ResponseObj;

                    if(d!=null)
                    { 
                        InternalResponseException = new ResponseException{
                            ExceptionMessage = d.ContainsKey("ExceptionMessage")?ReadPropertyValue(d["ExceptionMessage"]):d.ContainsKey("MessageDetail")?ReadPropertyValue(d["MessageDetail"]):ExceptionMessage,
                            ExceptionType = d.ContainsKey("ExceptionType")?ReadPropertyValue(d["ExceptionType"]):"WebException",
                            Message = d.ContainsKey("Message")?ReadPropertyValue(d["Message"]):string.Empty,
                            StackTrace = d.ContainsKey("StackTrace")?ReadPropertyValue(d["StackTrace"]):ExceptionMessage
                        };
                        return;
                    }                     
                }
                else
                {
                    // Other objects are bound at run time, so a member the object lacks throws a
                    // binder exception instead of falling back.
                    InternalResponseException = new ResponseException{
                        ExceptionMessage = ResponseObj.ExceptionMessage!=null?ResponseObj.ExceptionMessage:(ResponseObj.MessageDetail==null?ExceptionMessage:ResponseObj.MessageDetail.ToString()),
                        ExceptionType = ResponseObj.ExceptionType==null?"WebException":ResponseObj.ExceptionType.ToString(),
                        Message = ResponseObj.Message==null?string.Empty:ResponseObj.Message.ToString(),
                        StackTrace = ResponseObj.StackTrace==null?ExceptionMessage:ResponseObj.StackTrace.ToString()
                    }; 
                    return;
                }
            }

            // A null input still marks the failure, and all of the ResponseException fields are
            // left null.
            InternalResponseException = new ResponseException();
        }

        private string ReadPropertyValue(object o) { return o == null ? string.Empty : o.ToString(); }

        public void CreateInternalResponseException(Exception ex) 
        {            
            HasException = true;      
            
            // A null exception sets HasException but leaves InternalResponseException as it was.
            if(ex!=null)
            { 
                InternalResponseException = new ResponseException{
                    ExceptionMessage= ex.Message,
                    ExceptionType = ex.GetType().FullName,
                    Message = ex.InnerException != null? ex.InnerException.Message : ex.Source,
                    StackTrace = ex.StackTrace
                };   
            }
        }

        #endregion

        #region - [ Inner Class ]

        public class ResponseException
        {    
            public string Message {get;set;}          
            public string ExceptionMessage{get;set;}                 
            public string ExceptionType{get;set;}               
            public string StackTrace {get;set;}
        }

        #endregion
    }
}
