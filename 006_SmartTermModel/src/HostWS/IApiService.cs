namespace SmartTermModel.HostWS {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="HostWS.IApiService")]
    public interface IApiService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/LastError", ReplyAction="http://tempuri.org/IApiService/LastErrorResponse")]
        string LastError();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/ReservationsByCheckInDate", ReplyAction="http://tempuri.org/IApiService/ReservationsByCheckInDateResponse")]
        System.Collections.Generic.List<Reservation> ReservationsByCheckInDate(string connectionName, string serviceName, string apiKey, System.DateTime checkin);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/ReservationsByCheckOutDate", ReplyAction="http://tempuri.org/IApiService/ReservationsByCheckOutDateResponse")]
        System.Collections.Generic.List<Reservation> ReservationsByCheckOutDate(string connectionName, string serviceName, string apiKey, System.DateTime checkout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/ReservationsInHouse", ReplyAction="http://tempuri.org/IApiService/ReservationsInHouseResponse")]
        System.Collections.Generic.List<Reservation> ReservationsInHouse(string connectionName, string serviceName, string apiKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/ReservationByNumber", ReplyAction="http://tempuri.org/IApiService/ReservationByNumberResponse")]
        System.Collections.Generic.List<Reservation> ReservationByNumber(string connectionName, string serviceName, string apiKey, string reservationNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GuestAccountDetails", ReplyAction="http://tempuri.org/IApiService/GuestAccountDetailsResponse")]
        System.Collections.Generic.List<AccountDetail> GuestAccountDetails(string connectionName, string serviceName, string apiKey, int reservationId, int detailId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetEntity", ReplyAction="http://tempuri.org/IApiService/GetEntityResponse")]
        Entity GetEntity(string connectionName, string serviceName, string apiKey, int entityId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/MergeEntity", ReplyAction="http://tempuri.org/IApiService/MergeEntityResponse")]
        ApiOperationResult MergeEntity(string connectionName, string serviceName, string apiKey, int entityIdKeep, int entityIdDelete);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/MakeDoorLockKey", ReplyAction="http://tempuri.org/IApiService/MakeDoorLockKeyResponse")]
        DoorLockResult MakeDoorLockKey(string connectionName, string serviceName, string apiKey, DoorLockRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcGetImaRecords", ReplyAction="http://tempuri.org/IApiService/IfcGetImaRecordsResponse")]
        System.Collections.Generic.List<ImaRecord> IfcGetImaRecords(string connectionName, string serviceName, string apiKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcGetHotelLicensedModules", ReplyAction="http://tempuri.org/IApiService/IfcGetHotelLicensedModulesResponse")]
        System.Collections.Generic.List<string> IfcGetHotelLicensedModules(string connectionName, string serviceName, string apiKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcGetConfiguration", ReplyAction="http://tempuri.org/IApiService/IfcGetConfigurationResponse")]
        System.Collections.Generic.Dictionary<string, string> IfcGetConfiguration(string connectionName, string serviceName, string apiKey, string licenseModule);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcGetRoomMapping", ReplyAction="http://tempuri.org/IApiService/IfcGetRoomMappingResponse")]
        System.Collections.Generic.Dictionary<string, string> IfcGetRoomMapping(string connectionName, string serviceName, string apiKey, string licenseModule);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcPostRequest", ReplyAction="http://tempuri.org/IApiService/IfcPostRequestResponse")]
        ApiOperationResult IfcPostRequest(string connectionName, string serviceName, string apiKey, string interfaceCode, PostRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcSetRoomStatus", ReplyAction="http://tempuri.org/IApiService/IfcSetRoomStatusResponse")]
        ApiOperationResult IfcSetRoomStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, RoomStatusRequest request);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcGetRoomMessage", ReplyAction="http://tempuri.org/IApiService/IfcGetRoomMessageResponse")]
        ApiOperationResult IfcGetRoomMessage(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcSetRoomMessageStatus", ReplyAction="http://tempuri.org/IApiService/IfcSetRoomMessageStatusResponse")]
        ApiOperationResult IfcSetRoomMessageStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber, bool markAsRead);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcGetRoomAccount", ReplyAction="http://tempuri.org/IApiService/IfcGetRoomAccountResponse")]
        RoomAcountInfo IfcGetRoomAccount(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcSetRoomWakeupStatus", ReplyAction="http://tempuri.org/IApiService/IfcSetRoomWakeupStatusResponse")]
        ApiOperationResult IfcSetRoomWakeupStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, string roomNumber, WakeupStatusAction data, System.DateTime wakeUpDateTime);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcInputCall", ReplyAction="http://tempuri.org/IApiService/IfcInputCallResponse")]
        ApiOperationResult IfcInputCall(string connectionName, string serviceName, string apiKey, string interfaceCode, InputCallRequest data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcDoorLockPendingRecords", ReplyAction="http://tempuri.org/IApiService/IfcDoorLockPendingRecordsResponse")]
        System.Collections.Generic.List<DoorLookPendingRecord> IfcDoorLockPendingRecords(string connectionName, string serviceName, string apiKey, string interfaceCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/IfcDoorLockPendingRecordSetStatus", ReplyAction="http://tempuri.org/IApiService/IfcDoorLockPendingRecordSetStatusResponse")]
        bool IfcDoorLockPendingRecordSetStatus(string connectionName, string serviceName, string apiKey, string interfaceCode, int recordId, bool processed, string room, string rfid);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/TestConnection", ReplyAction="http://tempuri.org/IApiService/TestConnectionResponse")]
        ApiTestConnectionResult TestConnection(string connectionName, string serviceName, string apiKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/HotelInfo", ReplyAction="http://tempuri.org/IApiService/HotelInfoResponse")]
        HotelInfo HotelInfo(string connectionName, string serviceName, string apiKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetReservationNotes", ReplyAction="http://tempuri.org/IApiService/GetReservationNotesResponse")]
        System.Collections.Generic.List<ReservationNoteModel> GetReservationNotes(string connectionName, string serviceName, string apiKey, int reservationDetailId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/SaveReservationNote", ReplyAction="http://tempuri.org/IApiService/SaveReservationNoteResponse")]
        bool SaveReservationNote(string connectionName, string serviceName, string apiKey, int reservationDetailId, int noteCategory, int noteId, string noteSubject, string noteText);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/SearchEntity", ReplyAction="http://tempuri.org/IApiService/SearchEntityResponse")]
        System.Collections.Generic.List<Entity> SearchEntity(string connectionName, string serviceName, string apiKey, string searchBy, string searchTerm);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/AddCardToEntity", ReplyAction="http://tempuri.org/IApiService/AddCardToEntityResponse")]
        bool AddCardToEntity(string connectionName, string serviceName, string apiKey, MembershipCardModel modelObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetEntityCardsById", ReplyAction="http://tempuri.org/IApiService/GetEntityCardsByIdResponse")]
        System.Collections.Generic.List<MembershipCardModel> GetEntityCardsById(string connectionName, string serviceName, string apiKey, int entityId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/AddEntity", ReplyAction="http://tempuri.org/IApiService/AddEntityResponse")]
        int AddEntity(string connectionName, string serviceName, string apiKey, Entity modelObject);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetChangedEntities", ReplyAction="http://tempuri.org/IApiService/GetChangedEntitiesResponse")]
        System.Collections.Generic.List<ChangedEntity> GetChangedEntities(string connectionName, string serviceName, string apiKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetChangedReservations", ReplyAction="http://tempuri.org/IApiService/GetChangedReservationsResponse")]
        System.Collections.Generic.List<ChangedReservation> GetChangedReservations(string connectionName, string serviceName, string apiKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetReservationHeader", ReplyAction="http://tempuri.org/IApiService/GetReservationHeaderResponse")]
        DbuReservationHeader GetReservationHeader(string connectionName, string serviceName, string apiKey, int reservationNumberDetail);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetReservationDetails", ReplyAction="http://tempuri.org/IApiService/GetReservationDetailsResponse")]
        System.Collections.Generic.List<DbuReservationDetail> GetReservationDetails(string connectionName, string serviceName, string apiKey, int reservationNumberDetail);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetStatsRevenue", ReplyAction="http://tempuri.org/IApiService/GetStatsRevenueResponse")]
        System.Collections.Generic.List<DbuStatsRevenue> GetStatsRevenue(string connectionName, string serviceName, string apiKey, System.DateTime createdFrom, System.DateTime createdTo, string mode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetStatsManagerReport", ReplyAction="http://tempuri.org/IApiService/GetStatsManagerReportResponse")]
        System.Collections.Generic.List<DbuManagerReportSimple> GetStatsManagerReport(string connectionName, string serviceName, string apiKey, System.DateTime hotelDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetAvailability", ReplyAction="http://tempuri.org/IApiService/GetAvailabilityResponse")]
        System.Collections.Generic.List<ForecastResult> GetAvailability(string connectionName, string serviceName, string apiKey, System.DateTime fromDate, System.DateTime toDate, string roomCategoryCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/FinData_GetAccountReceivables", ReplyAction="http://tempuri.org/IApiService/FinData_GetAccountReceivablesResponse")]
        System.Collections.Generic.List<ReceivableRecord> FinData_GetAccountReceivables(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/FinData_GetPmsInvoices", ReplyAction="http://tempuri.org/IApiService/FinData_GetPmsInvoicesResponse")]
        System.Collections.Generic.List<DocumentRecord> FinData_GetPmsInvoices(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/FinData_GetPmsRevenue", ReplyAction="http://tempuri.org/IApiService/FinData_GetPmsRevenueResponse")]
        System.Collections.Generic.List<DocumentRecord> FinData_GetPmsRevenue(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/FinData_GetPosInvoices", ReplyAction="http://tempuri.org/IApiService/FinData_GetPosInvoicesResponse")]
        System.Collections.Generic.List<DocumentRecord> FinData_GetPosInvoices(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/FinData_GetPosTickets", ReplyAction="http://tempuri.org/IApiService/FinData_GetPosTicketsResponse")]
        System.Collections.Generic.List<DocumentRecord> FinData_GetPosTickets(string connectionName, string authenticationKey, System.DateTime fromDate, System.DateTime toDate);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/FinData_ServerInfo", ReplyAction="http://tempuri.org/IApiService/FinData_ServerInfoResponse")]
        AuthenticationData FinData_ServerInfo(string connectionName, string authenticationKey);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IApiService/GetVehiclePlate", ReplyAction="http://tempuri.org/IApiService/GetVehiclePlateResponse")]
        System.Collections.Generic.List<VehiclePlate> GetVehiclePlate(string connectionName, string serviceName, string apiKey, string plateNumber);
    }
}
