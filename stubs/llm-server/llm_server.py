#!/usr/bin/env python3
"""Stand-in LLM server: a plain replacement for an OpenAI-compatible service and for Ollama, so
the add-in's providers can be run and tested on this machine. It is not a language model: every
answer is made from the request. A chat reply repeats the last user message; an answer to a JSON schema
(Ollama's format, or the plan schema a system message gives as "Esquema JSON del plan: {...}") reads the
message without the JSON it quotes and fills the schema's required fields (an enum with the value the message
names, an array with its minItems items, text with the message's first line), and a plan's steps are the
tools the message names, in order; otherwise the next tool that the latest user message naming tools names
and that was not called since is called: natively in an Ollama tools request, as a text decision
```json {"tool": ..., "args": {...}}``` on the OpenAI-compatible path (tools read from the system prompt, a
tool result sent as "[tool:name]" marking its tool called). A tool's numeric arguments are the numbers
written after its name, filled into its parameters (from the request's tools, or from the system prompt's
catalogue "- name: ... {hint}" or manifest "· name" / "args: {hint}").
A model the server does not list is refused with an error, as a real server does.

    python3 stubs/llm-server/llm_server.py PORT [MODEL ...]

Binds 127.0.0.1:PORT. OpenAI-compatible: GET /v1/models, POST /v1/chat/completions (streamed or
not). Ollama: GET /api/tags, GET /api/ps, POST /api/chat (streamed or not, with format, with tools).
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS = sys.argv[2:] or ["standin-chat", "standin-coder"]


def last_user_text(messages):
    for message in reversed(messages or []):
        if message.get("role") == "user":
            return message.get("content") or ""
    return ""


def prose(text):
    """The text without the JSON objects and arrays it quotes."""
    kept, index, decoder = [], 0, json.JSONDecoder()
    while index < len(text):
        if text[index] in "{[":
            try:
                index = decoder.raw_decode(text, index)[1]
                continue
            except ValueError:
                pass
        kept.append(text[index])
        index += 1
    return "".join(kept)


def numbers(text):
    return [float(n.replace(",", ".")) for n in re.findall(r"-?\d+(?:[.,]\d+)?", text)]


def fill(schema, text, nums):
    """A value for the schema: its required properties filled, numbers taken from the text in order."""
    kind = schema.get("type")
    if isinstance(kind, list):
        kind = next((k for k in kind if k != "null"), "string")
    if "enum" in schema and schema["enum"]:
        named = [v for v in schema["enum"] if isinstance(v, str) and re.search(r"\b" + re.escape(v) + r"\b", text)]
        return max(named, key=len) if named else schema["enum"][0]
    if kind == "object" or "properties" in schema:
        props = schema.get("properties") or {}
        return {name: fill(props.get(name) or {}, text, nums) for name in schema.get("required") or []}
    if kind == "array":
        return [fill(schema.get("items") or {}, text, nums) for _ in range(schema.get("minItems", 0))]
    if kind in ("number", "integer"):
        value = nums.pop(0) if nums else 0
        return int(value) if kind == "integer" else value
    if kind == "boolean":
        return False
    return text.strip().split("\n")[0]


def tool_name(tool):
    return tool.get("function", {}).get("name") or tool.get("name")


def tool_parameters(tool):
    return tool.get("function", {}).get("parameters") or {}


def named_tools(names, text):
    """The tool names written in the text, in order, each with the numbers written after it."""
    found = sorted((m.start(), m.end(), n) for n in names for m in re.finditer(r"\b" + re.escape(n) + r"\b", text))
    found = [f for f in found if not any(o[0] <= f[0] and f[1] <= o[1] and o != f for o in found)]
    return [(name, numbers(text[end:found[i + 1][0] if i + 1 < len(found) else len(text)])) for i, (_, end, name) in enumerate(found)]


def system_text(messages):
    return "\n".join(m.get("content") or "" for m in messages if m.get("role") == "system")


def catalogue_parameters(messages):
    """Each listed tool's numeric parameters as a schema, read from the system prompt's catalogue
    lines ("- name: ... {hint}") or its tool manifest ("· name" with an "args: {hint}" line)."""
    system = system_text(messages)
    found = {}
    listed = re.findall(r"^- (\S+?)(?: \[[^\]]*\])?: .*?(\{[^{}]*\})?\s*$", system, re.M)
    listed += re.findall(r"^· (\S+).*\n +.*\n(?: +args: (\{[^{}]*\}))?", system, re.M)
    for name, hint in listed:
        keys = re.findall(r"\"(\w+)\"\s*:\s*(?:<[^>]*>|-?\d)", hint)
        found[name] = {"type": "object", "properties": {k: {"type": "number"} for k in keys}, "required": keys}
    return found


def plan_steps(items, text, parameters):
    """One step for each catalogue tool the text names, in order, its arguments filled from the numbers after it."""
    steps = []
    for index, (name, nums) in enumerate(named_tools(parameters, text)):
        step = fill(items, text, [])
        step.update(id="step_%d" % (index + 1), preferred_tool=name, arguments=fill(parameters[name] or {"type": "object"}, text, nums))
        steps.append(step)
    return steps


def next_tool_call(parameters, messages):
    """The first tool, in the order the latest user message naming tools names them, that has not
    been called since that message, with its numeric arguments. A tool result sent as a user
    message ("[tool:name]" first) is no request; it and a native tool message mark the tool called."""
    for index in range(len(messages) - 1, -1, -1):
        message = messages[index]
        text = message.get("content") or ""
        if message.get("role") != "user" or text.startswith("[tool:"):
            continue
        found = named_tools(parameters, text)
        if not found:
            continue
        called = set()
        for later in messages[index + 1:]:
            called.update(c.get("function", {}).get("name") for c in later.get("tool_calls") or [])
            called.update(re.findall(r"^\[tool:(\S+)\]", later.get("content") or "") if later.get("role") == "user" else [])
            if later.get("role") == "tool":
                called.add(later.get("tool_name"))
        for name, nums in found:
            if name not in called:
                return name, fill(parameters[name], text, nums)
        return None
    return None


def plan_answer(schema, listed, text):
    """The schema filled from the text without the JSON it quotes, its steps the tools that text names
    (parameters from listed: each tool's name and parameter schema)."""
    text = prose(text)
    answer = fill(schema, text, numbers(text))
    items = ((schema.get("properties") or {}).get("steps") or {}).get("items") or {}
    catalogue = ((items.get("properties") or {}).get("preferred_tool") or {}).get("enum") or []
    steps = plan_steps(items, text, {name: listed.get(name) or {} for name in catalogue})
    if steps:
        answer["steps"] = steps
    return json.dumps(answer)


def pieces(text):
    return re.findall(r"\S+\s*|\s+", text) or [""]


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("llm-server: " + (fmt % args) + "\n")

    def send_json(self, status, value):
        data = json.dumps(value).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def send_stream(self, content_type, chunks):
        self.send_response(200)
        self.send_header("Content-Type", content_type)
        self.send_header("Transfer-Encoding", "chunked")
        self.end_headers()
        for chunk in chunks:
            data = chunk.encode("utf-8")
            self.wfile.write(b"%x\r\n%s\r\n" % (len(data), data))
            self.wfile.flush()
        self.wfile.write(b"0\r\n\r\n")

    def do_GET(self):
        path = self.path.split("?")[0].rstrip("/")
        if path in ("/models", "/v1/models"):
            self.send_json(200, {"object": "list", "data": [{"id": m, "object": "model"} for m in MODELS]})
        elif path == "/api/tags":
            self.send_json(200, {"models": [{"name": m, "model": m} for m in MODELS]})
        elif path == "/api/ps":
            self.send_json(200, {"models": [{"name": m, "model": m, "context_length": 8192} for m in MODELS]})
        else:
            self.send_json(404, {"error": "not found: " + path})

    def do_POST(self):
        path = self.path.split("?")[0].rstrip("/")
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        model = body.get("model")
        openai = path in ("/chat/completions", "/v1/chat/completions")
        if not openai and path != "/api/chat":
            return self.send_json(404, {"error": "not found: " + path})
        if model not in MODELS:
            message = "model '%s' not found" % model
            return self.send_json(404, {"error": {"message": message, "type": "not_found"}} if openai else {"error": message})
        messages = body.get("messages") or []
        text = last_user_text(messages)
        if openai:
            return self.openai_chat(body, model, messages, text)
        self.ollama_chat(body, model, messages, text)

    def openai_chat(self, body, model, messages, text):
        system = system_text(messages)
        schema = re.search(r"Esquema JSON del plan: ", system)
        if schema:
            text = plan_answer(json.JSONDecoder().raw_decode(system, schema.end())[0], catalogue_parameters(messages), text)
        elif call := next_tool_call(catalogue_parameters(messages), messages):
            text = "```json\n" + json.dumps({"tool": call[0], "args": call[1]}) + "\n```"
        if not body.get("stream"):
            return self.send_json(200, {"object": "chat.completion", "model": model,
                                        "choices": [{"index": 0, "message": {"role": "assistant", "content": text}, "finish_reason": "stop"}]})
        frames = ["data: " + json.dumps({"model": model, "choices": [{"index": 0, "delta": {"content": p}}]}) + "\n\n" for p in pieces(text)]
        frames.append("data: [DONE]\n\n")
        self.send_stream("text/event-stream", frames)

    def ollama_chat(self, body, model, messages, text):
        message = {"role": "assistant", "content": text}
        schema = body.get("format")
        tools = {tool_name(t): tool_parameters(t) for t in body.get("tools") or [] if tool_name(t)}
        if isinstance(schema, dict):
            message["content"] = plan_answer(schema, tools or catalogue_parameters(messages), text)
        elif tools and (call := next_tool_call(tools, messages)):
            name, arguments = call
            message["content"] = ""
            message["tool_calls"] = [{"function": {"name": name, "arguments": arguments}}]
        if not body.get("stream", True):
            return self.send_json(200, {"model": model, "message": message, "done": True, "done_reason": "stop"})
        frames = [json.dumps({"model": model, "message": {"role": "assistant", "content": p}, "done": False}) + "\n" for p in pieces(message["content"])]
        frames.append(json.dumps({"model": model, "message": {"role": "assistant", "content": ""}, "done": True, "done_reason": "stop"}) + "\n")
        self.send_stream("application/x-ndjson", frames)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("llm-server listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
