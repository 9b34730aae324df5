<?xml version="1.0" encoding="utf-8"?>
<!--
  Play: turns a received model fragment (m:Set elements inside m:ExecuteResponse) back into a
  host delta (dlt:Delta) and keeps the model in step. The echo of this client's own delta gives
  an empty dlt:Delta: the model already holds it.
-->
<xsl:stylesheet version="1.0"
                xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
                xmlns:b="http://schemas.elnerex.com/Denali/Base/2006"
                xmlns:ib="http://schemas.elnerex.com/Denali/InboundBase/2006"
                xmlns:ap="http://schemas.elnerex.com/MindManager/Application/2003"
                xmlns:dlt="http://schemas.acme.example/MindManager/Delta/2003"
                xmlns:m="http://schemas.vendor.example/Denali/Model/2005"
                exclude-result-prefixes="b ib m">

  <xsl:import href="Base.xslt"/>

  <xsl:output method="xml" omit-xml-declaration="yes" encoding="utf-8"/>

  <xsl:template match="/m:ExecuteResponse">
    <dlt:Delta>
      <xsl:if test="not(ib:IsCurrentUserDelta())">
        <xsl:apply-templates select="*"/>
      </xsl:if>
    </dlt:Delta>
  </xsl:template>

  <!-- An m:Set of deletes, or an empty one. -->
  <xsl:template match="m:Set">
    <xsl:apply-templates select="*"/>
  </xsl:template>

  <xsl:template match="m:Delete">
    <dlt:Delete OId="{b:DeleteObject(string(@OId))}"/>
  </xsl:template>

  <!--
    An insert: all its objects are bound first (parents come first), then each object whose parent
    is not in the set becomes a dlt:Insert at its index among the parent's children here.
  -->
  <xsl:template match="m:Set[m:Object]" priority="1">
    <xsl:apply-templates select="m:Object" mode="bind"/>
    <xsl:for-each select="m:Object[not(@ParentOId = ../m:Object/@OId)]">
      <dlt:Insert ParentOId="{@ParentOId}" ContainingProperty="{@ContainingProperty}" Index="{ib:GetIndexInProperty(string(@OId))}">
        <xsl:apply-templates select="." mode="topic"/>
      </dlt:Insert>
    </xsl:for-each>
  </xsl:template>

  <!-- A new object gets the sender's weight, or is placed by the model ("nil") when none came. -->
  <xsl:template match="m:Object" mode="bind">
    <xsl:variable name="weight">
      <xsl:choose>
        <xsl:when test="@Weight">
          <xsl:value-of select="@Weight"/>
        </xsl:when>
        <xsl:otherwise>nil</xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:if test="ib:InbindSimpleObject(string(@OId), string(@ParentOId), string(@ContainingProperty), string(@Type))
                  and ib:SetWeight(string(@OId), string($weight))"/>
  </xsl:template>

  <xsl:template match="m:Object" mode="topic">
    <xsl:variable name="children" select="../m:Object[@ParentOId = current()/@OId]"/>
    <ap:Topic OId="{@OId}">
      <xsl:apply-templates select="../m:Value[@OId = current()/@OId] | ../m:Binary[@OId = current()/@OId]"/>
      <xsl:if test="$children">
        <ap:SubTopics>
          <xsl:apply-templates select="$children" mode="topic"/>
        </ap:SubTopics>
      </xsl:if>
    </ap:Topic>
  </xsl:template>

  <!-- A modify: the properties of one existing object. -->
  <xsl:template match="m:Set[m:Value | m:Binary]">
    <xsl:call-template name="b:RequireObject">
      <xsl:with-param name="id" select="string(*[1]/@OId)"/>
    </xsl:call-template>
    <dlt:Modify OId="{*[1]/@OId}">
      <xsl:apply-templates select="*"/>
    </dlt:Modify>
  </xsl:template>

  <xsl:template match="m:Value[@Path = 'Text/@PlainText']">
    <ap:Text PlainText="{.}"/>
  </xsl:template>

  <!--
    An attachment: its Base64 content is cached in this side's binary directory, and the host
    delta names that file through ExternalBinaryLocation.
  -->
  <xsl:template match="m:Binary">
    <xsl:if test="string(.) = ''">
      <xsl:value-of select="b:Exception(concat('No data for attachment: ', @FileName))"/>
    </xsl:if>
    <ap:AttachmentGroup>
      <ap:AttachmentData FileName="{@FileName}"
                         ExternalBinaryLocation="{ib:GetExternalBinaryLocation(string(@OId), b:CacheBinary(string(@OId), string(@Path), .))}">
        <ap:Base64/>
      </ap:AttachmentData>
    </ap:AttachmentGroup>
  </xsl:template>

</xsl:stylesheet>
