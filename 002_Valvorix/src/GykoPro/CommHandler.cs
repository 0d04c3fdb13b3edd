/*
 * Wraps the request/response handler for a device that switches between command replies and a
 * continuous sensor stream. Until a valid START_SENSOR_OUTPUT reply arrives, incoming bytes go to
 * the base handler. After that, each byte is fed both to a sample frame parser and to a small
 * state machine that picks command replies out of the stream. The frame format comes from
 * set-output-mode requests and get-output-mode replies, so one of them must happen before samples
 * can be decoded. Outgoing requests and expected replies are switched to the hex packet builder
 * and parser.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.GykoPro;
using System;

namespace Valvorix.GykoPro {
    public class CommHandler : RequestResponseHandler {
        private ISensorDataParser parser = null;
        /// <summary>
        /// Stream-mode reply scanner: state 0 waits for a zero byte, state 1 checks the first byte
        /// after it, and state 2 feeds bytes to ParseRxResponse until it reports a complete reply.
        /// </summary>
        private int asciiHexParserState = 0;
        private bool sensorStarted = false;
        private bool sensorDataReceived = false;

        public event EventHandler<SensorDataEventArgs> NewSensorData;
        /// <summary>
        /// True only after a START reply and at least one decoded sample since then.
        /// </summary>
        public bool InAcquisition { get => sensorStarted && sensorDataReceived; }

        public CommHandler(ITransport transport, bool takeTransportOwnership = true) : base(transport, takeTransportOwnership) {
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

        protected override void Transport_DataReceived(object sender, TransportDataReceivedEventArgs e) {
            if (!sensorStarted) { 
                base.Transport_DataReceived(sender, e);
            }
            else {
                for (int i = 0; i < e.Length; i++) {
                    if (parser != null) {
                        // Returns null until a whole frame has been gathered. While no format is
                        // set, bytes are not decoded as samples but are still scanned for replies.
                        ISensorData sensorData = parser.Parse(e.Data[i]);
                        if (sensorData != null) {
                            sensorDataReceived = true;
                            NewSensorData?.Invoke(this, new SensorDataEventArgs(sensorData));
                            // A finished sample abandons any partial reply match. The same byte
                            // still goes through the switch below, so a zero byte that ends a
                            // frame moves the scanner to state 1.
                            asciiHexParserState = 0;
                        }
                    }

                    switch (asciiHexParserState) {
                        case 0:
                            if (e.Data[i] != 0) break;
                            asciiHexParserState = 1;
                            break;

                        case 1:
                            // A set high bit means the zero was not a reply start. Otherwise this
                            // byte is treated as the reply's first byte and is passed on.
                            if ((e.Data[i] & 0x80) != 0) {
                                asciiHexParserState = 0;
                                break;
                            };
                            asciiHexParserState = 2;

                            ParseRxResponse(e.Data[i]);
                            break;

                        case 2:
                            if (ParseRxResponse(e.Data[i])) {
                                asciiHexParserState = 0;
                            }

                            break;
                    }
                }
            }
        }

        public void SetParserFormat(OutputModeFlagsEnum outputMode) {
            parser = new SensorOutputFrameParser(outputMode);
        }

        /// <summary>
        /// Flags change before the base sees the reply: START_SENSOR_OUTPUT enters stream mode and
        /// clears the sample flag, STOP_SENSOR_OUTPUT leaves it.
        /// </summary>
        protected override void OnResponse(IResponse response) {
            if (response is Response resp && resp.IsValid) {
                if (resp.Command == (ushort)HIDProtocol.GykoPro.CommandEnum.START_SENSOR_OUTPUT) {
                    sensorStarted = true;
                    sensorDataReceived = false;
                }
                else if (resp.Command == (ushort)HIDProtocol.GykoPro.CommandEnum.STOP_SENSOR_OUTPUT) {
                    sensorStarted = false;
                }
                else if (resp is ResponseGetOutputMode outputModeResponse) {
                    SetParserFormat(outputModeResponse.Mode);
                }
            }

            base.OnResponse(response);
        }

        /// <summary>
        /// Only fills in the hex parser when the caller gave none, unlike SendAndWait, which always
        /// replaces it.
        /// </summary>
        public override bool WaitResponse(IResponse response, int timeout) {
            if (response.Parser == null) {
                response.Parser = new HIDProtocol.Base.DataPacketParserHex();
            }

            return base.WaitResponse(response, timeout);
        }

        private void SendIntercept(IRequest req) {
            if (req is Request request) {
                request.DataPacketBuilder = new HIDProtocol.Base.DataPacketBuilderHex();

                // The sample format is switched as soon as the request is sent, before any reply
                // confirms it.
                if (req is ReqSetOutputMode reqOut) {
                    SetParserFormat(reqOut.Mode);
                }
            }
        }

        private void SendAndWaitIntercept(IResponse response) {
            response.Parser = new HIDProtocol.Base.DataPacketParserHex();
        }

        public override void Send(IRequest req) {
            SendIntercept(req);
            base.Send(req);
        }

        public override bool SendAndWait(IRequest req, IResponse response, int timeout, int retries) {
            SendAndWaitIntercept(response);
            return base.SendAndWait(req, response, timeout, retries);
        }

        public bool CheckLowBattery() {
            // Send a get battery voltage info request
            Request req = new Request((ushort)HIDProtocol.GykoPro.CommandEnum.GET_BATT_SUPPLY_INFO);
            ResponseGetBattSupplyInfo battInfo = new ResponseGetBattSupplyInfo();
            // Also returns false when no valid reply arrives in time, so a failed query reads as
            // not low.
            return SendAndWait(req, battInfo) && battInfo.IsValid && battInfo.IsLowVoltage;
        }
    }
}
