/*
 * Reads one top-level XML element from a TextReader, one character at a time, and reports it to a
 * Callback as start, text and end events. A state variable selects how each character is handled.
 * A stack holds the state to resume after a tag, entity, comment or CDATA section. The count field
 * tracks element depth, and the read stops when it returns to zero. Every character read is
 * appended to a trace buffer that is passed with each event, and the callback may log and clear
 * it. The reader is left just past the element, so repeated calls read consecutive elements.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace INDI {
	public class Parser {

	    public interface Callback {
	    	void StartElement(string tag, Dictionary<string,string>attributes, StringBuilder trace);
		    void EndElement(string tag, StringBuilder trace);
		    void StartDocument(StringBuilder trace);
		    void EndDocument(StringBuilder trace);
		    void Text(string str, StringBuilder trace);
            void Error(string message, StringBuilder trace);
	    }

		/// <summary>
		/// PRE skips input before the first tag, and DONE ends the read loop.
		/// </summary>
		enum State {
			TEXT,
			ENTITY,
			OPEN_TAG,
			CLOSE_TAG,
			START_TAG,
			ATTRIBUTE_LVALUE,
			ATTRIBUTE_EQUAL,
			ATTRIBUTE_RVALUE,
			QUOTE,
			IN_TAG,
			SINGLE_TAG,
			COMMENT,
			DONE,
			DOCTYPE,
			PRE,
            CDATA
		}

	    /// <summary>
	    /// An empty stack resumes in PRE.
	    /// </summary>
	    private static State popState(Stack<State>st)
	    {
		    if(st.Count > 0) {
			    return st.Pop();
		    }
		    return State.PRE;
	    }

	    public static void Parse(Callback handler, TextReader reader) {

		    Stack<State> stack = new Stack<State>();
		    Dictionary<string, string> attributes = null;

		    // Depth of elements opened with > and not yet closed; self-closing elements never
		    // change it.
		    int count = 0;
		    State state = State.PRE;
		    int ch;
		    char quote = '"';
		    count = 0;
		    StringBuilder sb = new StringBuilder();
		    StringBuilder entity = new StringBuilder();
		    StringBuilder trace = new StringBuilder();
    		
            string tag = null;
            string name = null;
            string value = null;
            handler.StartDocument(trace);
		    int line = 1;
		    int col = 0;
		    bool crnl = false;


		    while(state != State.DONE && (ch = reader.Read()) != -1) {
    			
			   // Every character enters the trace, including the \n of a \r\n pair that is skipped
			   // next.
			   trace.Append((char)ch);
       			
               // After a \r, a following \n is dropped, so \r\n counts as one line and a lone \r
               // is read as \n.
               if ((char)ch == '\n' && crnl == true) {
                   crnl = false;
                   continue;
               }
               crnl = false;
			   if((char)ch == '\n')
               {
				   line++;
				   col = 0;
                } else if ((char)ch == '\r')
                {
                    crnl = true;
                    ch = '\n';
                    line++;
                    col = 0;
                } else {
				    col++;
                }
    			    			
			    if(state == State.TEXT)
                {
				    // Text is flushed only when a tag begins, so trailing text inside an element
				    // reaches the callback just before that element's end tag.
				    if((char)ch == '<') {
					    stack.Push(state);
					    state = State.START_TAG;
					    if(sb.Length>0) {
						    handler.Text(sb.ToString(), trace);
						    sb.Clear();
					    }
				    } else if((char)ch == '&') {
					    stack.Push(state);
					    state = State.ENTITY;
					    entity.Clear();
				    } else {
					    sb.Append((char)ch);
				    }
			    } else if(state == State.CLOSE_TAG) {
				    if((char)ch == '>') {
					    state = popState(stack);
					    // The close tag's name is passed on as read; only the depth count decides
					    // when the document ends.
					    tag = sb.ToString();
					    sb.Clear();
					    count--;
					    // Closing the outermost element sets DONE before EndElement runs, and the
					    // loop then stops without reading further.
					    if(count==0) {
						    state = State.DONE;
					    }
					    handler.EndElement(tag, trace);
				    } else {
					    sb.Append((char)ch);
				    }
		        } else if(state == State.CDATA){
                    // Example: for <![CDATA[a<b]]>, sb holds a<b]] when > arrives, and the two
                    // brackets are cut off before Text gets a<b.
                    if((char)ch == '>' && sb.ToString().EndsWith("]]")) {
                        sb.Length = sb.Length - 2;
                        handler.Text(sb.ToString(), trace);
                        sb.Clear();
                        state = popState(stack);
                    } else {
                        sb.Append((char)ch);
                    }
			    } else if(state == State.COMMENT){
				    // sb still holds !- from the tag start, so the comment body is collected after
				    // it and dropped at the closing -->.
				    if((char)ch == '>' && sb.ToString().EndsWith("--")) {
					    sb.Clear();
					    state = popState(stack);
					    // A comment at top level goes back to PRE, as a declaration does.
					    if(state == State.TEXT && count == 0) {
						    state = State.PRE;
					    }
				    } else {
					    sb.Append((char)ch);
				    }
			    } else if(state == State.PRE) {
				    // Anything before the first < is ignored. TEXT is pushed as the state to
				    // return to after the first tag.
				    if((char)ch == '<') {
					    state = State.TEXT;
					    stack.Push(state);
					    state = State.START_TAG;
				    }
			    } else if(state == State.DOCTYPE) {
				    // A <?...> or <!DOCTYPE ...> part is skipped up to its first >.
				    if((char)ch == '>') {
					    state = popState(stack);
					    if(state == State.TEXT && count == 0) {
						    state = State.PRE;
					    }
				    }
				
			    } else if(state == State.START_TAG) {
				    // Popping and then pushing the same state only reads where to return; the
				    // stack ends up unchanged.
				    state = popState(stack);
				    if((char)ch == '/') {
					    stack.Push(state);
					    state = State.CLOSE_TAG;
				    } else if((char)ch == '?') {
					    stack.Push(state);
					    state = State.DOCTYPE;
				    } else {
					    stack.Push(state);
					    state = State.OPEN_TAG;
					    tag = null;
					    attributes = new Dictionary<string, string>();
					    // The first name character stays in sb; a ! here starts the checks below
					    // for comments, CDATA and DOCTYPE.
					    sb.Append((char)ch);
				    }
			    } else if(state == State.ENTITY) {
				    if((char)ch == ';') {
					    // Returns to TEXT or QUOTE, whichever started the entity, and the decoded
					    // character joins that state's buffer.
					    state = popState(stack);
					    string str = entity.ToString();
					    entity.Clear();
					    if(str.Equals("lt")) {
						    sb.Append('<');
					    } else if(str.Equals("gt")) {
						    sb.Append('>');
					    } else if(str.Equals("amp")) {
						    sb.Append('&');
					    } else if(str.Equals("quot")) {
						    sb.Append('\"');
					    } else if(str.Equals("apos")) {
						    sb.Append('\'');
					    } else if(str.StartsWith("#x")) {
                            // "&#x41;" parses as 0x41 and yields 'A'. "&#65;" takes the decimal
                            // branch below and yields 'A' too.
                            sb.Append(char.ConvertFromUtf32(Convert.ToInt32(str.Substring(2), 16)));
					    } else if( str.StartsWith("#")) {
						    // A number that does not parse, or that lies outside the Unicode
						    // range, throws from Parse or ConvertFromUtf32.
						    sb.Append(char.ConvertFromUtf32(Int32.Parse(str.Substring(1))));
					    } else {
						    throw new Exception("Unknown entity: &" + str + "; near line " + line + ", column " + col);
					    }
				    } else {
					    entity.Append((char)ch);
				    }
			    } else if(state == State.SINGLE_TAG) {
				    // tag is still null when / followed the name directly, as in <a/>; after
				    // attributes, IN_TAG has already set it.
				    if(tag == null) {
					    tag = sb.ToString();
				    }
				    if((char)ch != '>') {
					    throw new Exception("Expected > for tag: <" + tag + "/> near line " + line + ", column " + col);
				    }
				    handler.StartElement(tag, attributes, trace);
				    handler.EndElement(tag, trace);
				    // A self-closing top-level element is a whole document, so EndDocument is sent
				    // and Parse returns here.
				    if(count == 0)
				    {
					    handler.EndDocument(trace);
                        return;
				    } else {
					    sb.Clear();
					    attributes = new Dictionary<string, string>();
					    tag = null;
				    }
				    state = popState(stack);
			    } else if(state == State.OPEN_TAG) {
				    if((char)ch == '>') {
					    if(tag == null) {
						    tag = sb.ToString();
					    }
					    sb.Clear();
					    count++;
					    // A fresh attribute map for each element keeps one element's attributes
					    // out of the next.
					    handler.StartElement(tag, attributes, trace);
					    tag = null;
					    attributes = new Dictionary<string, string>();
					    state = popState(stack);
				    } else if((char)ch == '/') {
					    state = State.SINGLE_TAG;
				    } else if((char)ch == '-' && sb.ToString().Equals("!-")) {
					    state = State.COMMENT;
				    } else if((char)ch == '[' && sb.ToString().Equals("![CDATA")) {
					    state = State.CDATA;
                        sb.Clear();
				    } else if((char)ch == 'E' && sb.ToString().Equals("!DOCTYP")) {
					    sb.Clear();
					    state = State.DOCTYPE;
				    } else if(char.IsWhiteSpace((char)ch)) {
					    tag = sb.ToString();
					    sb.Clear();
					    state = State.IN_TAG;
				    } else {
					    sb.Append((char)ch);
				    }
			    } else if(state == State.QUOTE) {
				    // Only the kind of quote that opened the value closes it, so the other kind
				    // may appear inside. A repeated attribute name makes Add throw.
				    if((char)ch == quote) {
					    value = sb.ToString();
					    sb.Clear();
					    attributes.Add(name, value);
					    state = State.IN_TAG;
                    } else if (" \r\n\t".IndexOf((char)ch) >= 0) {
                        sb.Append(' ');
                    } else if((char)ch == '&') {
					    stack.Push(state);
					    state = State.ENTITY;
					    entity.Clear();
				    } else {
					    sb.Append((char)ch);
				    }
			    } else if(state == State.ATTRIBUTE_RVALUE) {
				    // Unquoted values are rejected.
				    if((char)ch == '"' || (char)ch == '\'') {
					    quote = (char)ch;
					    state = State.QUOTE;
				    } else if(!char.IsWhiteSpace((char)ch)){
					    throw new Exception("Error in attribute processing near line " + line + ", column " + col);
				    }
			    } else if(state == State.ATTRIBUTE_LVALUE) {
				    // A name ends either at whitespace, which then waits for =, or directly at =.
				    if(char.IsWhiteSpace((char)ch)) {
					    name = sb.ToString();
					    sb.Clear();
					    state = State.ATTRIBUTE_EQUAL;
				    } else if((char)ch == '=') {
					    name = sb.ToString();
					    sb.Clear();
					    state = State.ATTRIBUTE_RVALUE;
				    } else {
					    sb.Append((char)ch);
				    }
			    } else if(state == State.ATTRIBUTE_EQUAL) {
				    if((char)ch == '=') {
					    state = State.ATTRIBUTE_RVALUE;
				    } else if(!char.IsWhiteSpace((char)ch)) {
					    throw new Exception("Error in attribute processing near line " + line + ", column " + col);
				    }
			    } else if(state == State.IN_TAG) {
				    // Same result as > in OPEN_TAG; tag was already set when whitespace ended the
				    // name.
				    if((char)ch == '>') {
					    state = popState(stack);
					    handler.StartElement(tag, attributes, trace);
					    count++;
					    tag = null;
					    attributes = new Dictionary<string, string>();
				    } else if((char)ch == '/') {
					    // The next character must be >, or SINGLE_TAG throws.
					    state = State.SINGLE_TAG;
				    } else if(!char.IsWhiteSpace((char)ch)) {
					    state = State.ATTRIBUTE_LVALUE;
					    sb.Append((char)ch);
				    }
			    }
		    }
		    // If input ends before the outermost element closes, including input with no element
		    // at all, Error is reported and then an exception is thrown.
		    if(state == State.DONE) {
			    handler.EndDocument(trace);
		    } else {
			    handler.Error("Missing end tag near line " + line + ", column " + col, trace);
			    throw new Exception("Missing end tag near line " + line + ", column " + col);
		    }
	    }
	    }
}
