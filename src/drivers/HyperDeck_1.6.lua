-- Driver for the deck, protocol version 1.6.
-- Transport status and speed are kept from transport info replies, asked (208) or unasked (508).
CreateMessageProtocolParams("Transport Status", "Read", "status", 208, 508)
CreateMessageProtocolParams("Transport Speed", "Read", "speed", 208, 508)
lastError = CreateMessage("Last Error", "Read")

-- Sent every PingLength milliseconds
function PingCommand()
	return { "ping" }
end

-- Sent once the deck is connected
function StartUpCommands()
	PingLength(10000)
	return { "notify: transport: true", "transport info" }
end

-- Sent when the program closes
function EndCommands()
	return { "notify: transport: false" }
end

-- Called with each reply, after the messages have taken its values. Failure codes are 1xx.
function Update(ir)
	if string.sub(ir.ResponseText, 1, 1) == "1" then
		lastError.Value = ir.ResponseText
	end
end
