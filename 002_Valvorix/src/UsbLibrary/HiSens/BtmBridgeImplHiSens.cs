/*
 * Runs the HiSens module's HID-to-UART bridge over a RequestResponseHandler, using HiSens protocol
 * requests. Mode changes go through a Bluetooth settings request and raise an exception when they
 * fail. Data moves in both directions: SetTxData writes bytes out and GetRxData polls for received
 * bytes, and both calls return failure instead of throwing. Each data call takes a lock on the
 * handler object.
 */
using Valvorix.HIDProtocol.Base;
using Valvorix.HIDProtocol.Core;
using Valvorix.HIDProtocol.HiSens;
using System;


namespace Valvorix.UsbLibrary.HiSens
{
    public class BtmBridgeImplHiSens : Valvorix.UsbLibrary.HiFamily.BtmBridgeImpl
    {
        private RequestResponseHandler handler;
        public BtmBridgeImplHiSens(RequestResponseHandler handler)
        {
            this.handler = handler;
        }

        public override void DisableBridge()
        {
            RequestSetBluetoothSettings req = new RequestSetBluetoothSettings
            {
                Mode = RequestSetBluetoothSettings.ModeEnum.BTM_MODE_ENABLE
            };
            ResponseNoData rsp = new ResponseNoData();
            if (!handler.SendAndWait(req, rsp) || !rsp.IsValid)
            {
                throw new Exception("Cannot close transport due error disabling uart bridge");
            }
        }

        public override void EnableBridge()
        {
            RequestSetBluetoothSettings req = new RequestSetBluetoothSettings
            {
                Mode = RequestSetBluetoothSettings.ModeEnum.BTM_MODE_HID_UART_BRIDGE
            };
            ResponseNoData rsp = new ResponseNoData();
            // Both a missing answer and a reply marked invalid raise the exception.
            if (!handler.SendAndWait(req, rsp) || !rsp.IsValid)
            {
                throw new Exception("Cannot open transport due error enabling uart bridge");
            }
        }

        public override byte[] GetRxData()
        {
            Request req = new Request((ushort)HIDProtocol.HiSens.CommandEnum.GET_BTM_HID_UART_BRIDGE_RX);
            ResponseGetBTMHIDUartBridgeRxBuffer rsp = new ResponseGetBTMHIDUartBridgeRxBuffer();
            lock (handler)
            {
                // The return value of SendAndWait is ignored here. The validity checks on rsp
                // below decide whether any data is returned.
                handler.SendAndWait(req, rsp, 500);
            }
            // An invalid reply, invalid data and a zero-length buffer all lead to the fresh empty
            // array. This method never returns null.
            if (rsp.IsValid && rsp.RxDataValid && rsp.RxData.Length != 0)
            { 
                return rsp.RxData; 
            }
            return new byte[0];
        }

        public override bool SetTxData(byte[] data)
        {
            RequestSetBTMHIDUartBridgeTxBuffer req = new RequestSetBTMHIDUartBridgeTxBuffer
            {
                Data = data
            };
            ResponseNoData rsp = new ResponseNoData();
            lock (handler)
            {
                // The lock is held for the whole send-and-wait, so this call cannot overlap with a
                // receive poll.
                return handler.SendAndWait(req, rsp) && rsp.IsValid;
            }
        }
    }
}
